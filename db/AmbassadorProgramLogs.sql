-- Log catalog of the Ambassador Program (connection string LogsConnection). Date is yyMMddHHmmss.
CREATE TABLE AmbassadorProgram_Logs (
    ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY,
    ApplicationName nvarchar(100) NULL,
    FunctionName nvarchar(200) NULL,
    Description nvarchar(max) NULL,
    Date nvarchar(12) NOT NULL
)
