-- Main catalog of the Ambassador Program (connection string DataContext).
-- Date stamps are yyyyMMddHHmmssfff strings; invitation dates are yyyyMMddHHmmss.
CREATE TABLE AmbassadorProgram_SrvDetails (
    id int IDENTITY(1,1) PRIMARY KEY,
    srv_name nvarchar(100) NOT NULL,
    srv_status nvarchar(10) NOT NULL,
    srv_dateCreated nvarchar(17) NOT NULL DEFAULT '',
    srv_dateProcessed nvarchar(17) NOT NULL DEFAULT '',
    srv_TreatedBy int NULL,
    priority int NOT NULL
)
CREATE TABLE AmbassadorProgram_Config (
    srv_minutesToNotifyMaintenance int NOT NULL,
    srv_MsTimeDelay int NOT NULL,
    srv_autoSwitch bit NOT NULL,
    Regular_Amountdemocycle decimal(18,3) NOT NULL,
    Regular_Amountfisrtcycle decimal(18,3) NOT NULL,
    Regular_Amountsecondcycle decimal(18,3) NOT NULL,
    Regular_Actionsdemocycle int NOT NULL,
    Regular_Actionsfisrtcycle int NOT NULL,
    Regular_Actionssecondcycle int NOT NULL,
    Regular_DemoDuration int NOT NULL,
    Regular_CycleDuration int NOT NULL,
    Datecreated nvarchar(17) NOT NULL,
    Professional_AmountPerUser decimal(18,3) NOT NULL,
    Professional_PaymentDay int NOT NULL,
    Regular_FirstdemoNotification bit NOT NULL,
    Regular_SeconddemoNotification bit NOT NULL,
    Regular_FirstdemoInbox bit NOT NULL,
    Regular_SeconddemoInbox bit NOT NULL,
    Regular_DayofFirstNotification int NOT NULL,
    Regular_DayofSecondNotification int NOT NULL,
    Regular_Genuine int NOT NULL,
    Regular_Specific int NOT NULL,
    Regular_ChildCount int NOT NULL,
    Regular_Genuine_Second int NOT NULL,
    Regular_Specific_Second int NOT NULL,
    Regular_ChildCount_Second int NOT NULL,
    Regular_MonthlyAmount decimal(18,3) NOT NULL,
    Regular_DailyReminderNotification bit NOT NULL,
    ReminderDatetreated nvarchar(17) NOT NULL DEFAULT '',
    Regular_DailyReminderNotificationHour int NOT NULL
)
CREATE TABLE Modules_Notifications (
    id int IDENTITY(1,1) PRIMARY KEY,
    module_name nvarchar(50) NOT NULL,
    subject nvarchar(200) NOT NULL,
    body nvarchar(max) NOT NULL,
    priority int NOT NULL,
    date nvarchar(17) NOT NULL,
    isNotificationPopUp bit NOT NULL,
    isRead bit NOT NULL
)
CREATE TABLE DynamicText (
    ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY,
    ClientType tinyint NOT NULL DEFAULT 0,
    Form nvarchar(100) NOT NULL,
    Functions nvarchar(100) NOT NULL,
    Event nvarchar(100) NOT NULL,
    CurrentText nvarchar(max) NOT NULL,
    IsLatin tinyint NOT NULL
)
CREATE TABLE User_master (
    UserID numeric(18,0) PRIMARY KEY,
    MobileNo nvarchar(100) NOT NULL,
    Fname nvarchar(50) NOT NULL,
    Lname nvarchar(50) NOT NULL,
    AppVersion nvarchar(20) NULL,
    Model nvarchar(50) NOT NULL DEFAULT '',
    Token nvarchar(200) NOT NULL DEFAULT '',
    isLatinText tinyint NOT NULL DEFAULT 1
)
CREATE TABLE user_lite (
    userid numeric(18,0) PRIMARY KEY,
    gender nvarchar(10) NULL
)
CREATE TABLE Wallets (
    UserID numeric(18,0) NOT NULL,
    Number nvarchar(50) NOT NULL
)
CREATE TABLE SystemIDs (
    LastTransactionID int NOT NULL
)
CREATE TABLE Merchant_Customizations (
    MerchantID int PRIMARY KEY,
    ObjectFormat nvarchar(max) NULL,
    AmbassadorCustomizations nvarchar(max) NULL
)
CREATE TABLE Transactions (
    TranSimID bigint PRIMARY KEY,
    UserID numeric(18,0) NOT NULL,
    ReceiverID int NOT NULL,
    TransactionType nvarchar(50) NOT NULL,
    Amount decimal(18,3) NOT NULL,
    DateCreated nvarchar(17) NOT NULL
)
CREATE TABLE Transactions_AdditionalInfo (
    TranSimID bigint PRIMARY KEY,
    AdditionalInfo nvarchar(max) NOT NULL
)
CREATE TABLE Users_Ambassadors (
    ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY,
    AmbassadorUserID numeric(18,0) NOT NULL,
    Type int NOT NULL,
    Status nvarchar(20) NOT NULL,
    DateAdded nvarchar(17) NOT NULL,
    DateTreated nvarchar(17) NOT NULL,
    DateNotified nvarchar(17) NOT NULL,
    ReminderNotified nvarchar(17) NOT NULL,
    Professional_MinimumAmount decimal(18,3) NOT NULL DEFAULT 0,
    Professional_MinimumUsers int NOT NULL DEFAULT 0,
    Regular_SpecificActions int NOT NULL DEFAULT 0,
    cycle int NOT NULL DEFAULT 0
)
CREATE TABLE Users_Ambassadors_Clients (
    ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY,
    AmbassadorUserID numeric(18,0) NOT NULL,
    ClientUserID numeric(18,0) NOT NULL,
    Status nvarchar(20) NOT NULL,
    DateTreated nvarchar(17) NOT NULL,
    DateNotified nvarchar(17) NOT NULL,
    DateEnrolled nvarchar(17) NOT NULL,
    BOUserID int NULL,
    cycle int NOT NULL
)
CREATE TABLE users_Ambassadors_Payment (
    ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY,
    UserID numeric(18,0) NOT NULL,
    ClientUserID numeric(18,0) NOT NULL,
    Amount decimal(18,2) NOT NULL,
    Description nvarchar(100) NOT NULL,
    Status nvarchar(20) NOT NULL,
    DateCreated nvarchar(17) NOT NULL,
    cycle int NOT NULL,
    Type int NOT NULL
)
CREATE TABLE Users_Incentive_Invitations (
    ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY,
    InvitationFrom nvarchar(100) NOT NULL,
    InvitationTo nvarchar(100) NOT NULL,
    Status nvarchar(20) NOT NULL,
    DateCreated nvarchar(14) NOT NULL,
    DateEnrolled nvarchar(14) NULL
)
CREATE TABLE User_Inbox (
    ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY,
    Generator nvarchar(50) NOT NULL,
    UserID int NOT NULL,
    Subject nvarchar(200) NOT NULL,
    Body nvarchar(max) NOT NULL,
    isDeleted bit NOT NULL,
    isRead bit NOT NULL,
    isViewed bit NOT NULL,
    isArchived bit NOT NULL,
    DateGenerated nvarchar(17) NOT NULL,
    RefNo nvarchar(30) NULL,
    Flag nvarchar(5) NULL,
    isInbox bit NULL,
    isPayment bit NULL,
    isDebit bit NULL,
    isRequest bit NULL,
    isMerchant bit NULL
)
GO
-- Actions of a client: Weekof is the day of the action in a window of @Numberofdays days that ends
-- today (today is @Numberofdays, the first day 1, older days 0 or less).
CREATE PROCEDURE GetChildAmbassadorActionList @UserID numeric(18,0), @Numberofdays int, @Details int
AS
SELECT T.TranSimID AS AdditionalInfo, T.UserID, T.TransactionType AS Description,
    @Numberofdays - DATEDIFF(day, convert(datetime, stuff(stuff(stuff(stuff(T.DateCreated,9,0,' '),12,0,':'),15,0,':'),18,0,':')), GETDATE()) AS Weekof
FROM Transactions T
WHERE T.UserID = @UserID
GO
-- The ambassador's own actions since its DateTreated.
CREATE PROCEDURE GetRegularAmbassadorActionList @UserID numeric(18,0), @Numberofdays int, @Details int
AS
SELECT T.TranSimID AS AdditionalInfo, T.UserID, T.TransactionType AS Description,
    @Numberofdays - DATEDIFF(day, convert(datetime, stuff(stuff(stuff(stuff(T.DateCreated,9,0,' '),12,0,':'),15,0,':'),18,0,':')), GETDATE()) AS Weekof
FROM Transactions T JOIN Users_Ambassadors UA ON UA.AmbassadorUserID = T.UserID
WHERE T.UserID = @UserID AND T.DateCreated >= UA.DateTreated
GO
-- Payments of at least @Amount received by a professional ambassador since its DateTreated;
-- AdditionalInfo is the paying user.
CREATE PROCEDURE GetProfessionalsAmbassadorActionList @UserID numeric(18,0), @Amount decimal(18,3), @Details int
AS
SELECT T.UserID AS AdditionalInfo, T.ReceiverID AS UserID, T.TransactionType AS Description, 0 AS Weekof
FROM Transactions T JOIN Users_Ambassadors UA ON UA.AmbassadorUserID = T.ReceiverID
WHERE T.ReceiverID = @UserID AND T.Amount >= @Amount AND T.DateCreated >= UA.DateTreated
GO
INSERT INTO AmbassadorProgram_Config (srv_minutesToNotifyMaintenance, srv_MsTimeDelay, srv_autoSwitch,
    Regular_Amountdemocycle, Regular_Amountfisrtcycle, Regular_Amountsecondcycle,
    Regular_Actionsdemocycle, Regular_Actionsfisrtcycle, Regular_Actionssecondcycle,
    Regular_DemoDuration, Regular_CycleDuration, Datecreated, Professional_AmountPerUser, Professional_PaymentDay,
    Regular_FirstdemoNotification, Regular_SeconddemoNotification, Regular_FirstdemoInbox, Regular_SeconddemoInbox,
    Regular_DayofFirstNotification, Regular_DayofSecondNotification, Regular_Genuine, Regular_Specific, Regular_ChildCount,
    Regular_Genuine_Second, Regular_Specific_Second, Regular_ChildCount_Second, Regular_MonthlyAmount,
    Regular_DailyReminderNotification, ReminderDatetreated, Regular_DailyReminderNotificationHour)
VALUES (15, 60000, 1, 5, 10, 15, 2, 3, 3, 7, 30, '20260101000000000', 1, 1, 1, 1, 1, 1, 3, 5, 3, 2, 2, 5, 3, 3, 50, 1, '', 9)
INSERT INTO AmbassadorProgram_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority)
VALUES ('AmbassadorProgramService1', 'ON', '20260101000000000', '', 1)
INSERT INTO SystemIDs (LastTransactionID) VALUES (1000)
INSERT INTO DynamicText (ClientType, Form, Functions, Event, CurrentText, IsLatin) VALUES
(0, 'AmbassadorProgram', 'AmbassadorfisrtReminder', 'send Push Notification', 'Your friend {MobileNo} has {NumberofDays} days left to finish the demo.', 1),
(0, 'AmbassadorProgram', 'AmbassadorsecondReminder', 'send Push Notification', 'Only {NumberofDays} days left for {MobileNo}: remind {Gender} to finish the demo.', 1),
(0, 'AmbassadorProgram', 'RegularFailed', 'send Push Notification', 'Dear {fname}, you missed this month''s targets and your membership is now inactive.', 1),
(0, 'AmbassadorProgram', 'RegularFailedFirstReminder', 'send Push Notification', 'Dear {fname}, you are behind this month''s targets; the next review is on {Date}.', 1),
(0, 'AmbassadorProgram', 'RegularFailedDailyReminder', 'send Push Notification', 'Dear {fname}, you have {Genuine} genuine actions, {Special} specific actions and {Child} active clients; the next review is on {Date}.', 1),
(0, 'AmbassadorProgram', 'RegularDailyReminder', 'send Push Notification', 'Your progress: {GenuineCount} genuine actions, {SpecificActions} specific actions, {ChildCount} active clients. ', 1),
(0, 'AmbassadorProgram', 'OnTarget', 'send Push Notification', 'Start now to earn {Amount} on {Date}.', 1),
(0, 'AmbassadorProgram', 'MissTarget', 'send Push Notification', 'You are below target: reach it to earn {Amount} on {Date}.', 1),
(0, 'AmbassadorProgram', 'OnTrackProgram', 'send Push Notification', 'You are on track to earn {Amount} on {Date}.', 1),
(0, 'AmbassadorProgram', 'PassTarget', 'send Push Notification', 'You passed the target and can earn {Amount} on {Date}.', 1)
