/*
 * Runs the batch work of an ambassador reward program against SQL Server. It decides whether this
 * service instance should run, moves referred clients through a demo cycle and paid cycles, pays,
 * deactivates or deletes ambassadors, and sends reminders to the app inbox and to push services.
 * Each database method opens its own SqlConnection from the decrypted connection string and writes
 * start, query and result rows to a separate log database through InsertLogs. The entry points
 * load the AmbassadorProgram_Config row and their candidate users, decide per user, and write the
 * results after the loop in batched, parameterised statements. Payment batches run inside a
 * transaction that commits only when the affected-row count matches, and messages go through Push,
 * which writes inbox rows under one reference number, reads them back and sends each to the old or
 * new push service by app version. Most methods catch their own exceptions and return false, null,
 * 0, "error" or "-1" instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using galnoVio.Models;
using galnoVio.Push;
using System.Configuration;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using System.Web.Helpers;

namespace galnoVio
{
    /// <summary>
    /// Each new Functions() reads the app settings again and decrypts both connection strings
    /// again. Several catch blocks create a fresh instance only to write an error row, so they
    /// repeat that work.
    /// </summary>
    class Functions
    {
        /// <summary>
        /// Used by the constructor to decrypt the two connection strings read from configuration.
        /// </summary>
        clsEncryption encDec = new clsEncryption();
        /// <summary>
        /// Connection string for the main data tables, set by the constructor. Many methods declare
        /// a local SqlConnection also named connection, so inside them this string is reached as
        /// this.connection.
        /// </summary>
        private string connection = "";
        /// <summary>
        /// Connection string for the log database, used only by InsertLogs and InsertErrorLogs.
        /// </summary>
        private string Logsconnection = "";
        /// <summary>
        /// Only deserializeJSON uses this serializer; serialization for logs goes through
        /// Newtonsoft in serializeToJSON.
        /// </summary>
        JavaScriptSerializer JSONserializer = new JavaScriptSerializer();
        string LogTrace = ConfigurationManager.AppSettings["LogTrace"];
        string LogError = ConfigurationManager.AppSettings["LogError"];
        /// <summary>
        /// Names this running instance. It is written as ApplicationName on every log row, compared
        /// trimmed and case-insensitively with srv_name in checkSrvMaintenanceAndProcess, and
        /// matched exactly in updateService and in the current-row lookup.
        /// </summary>
        string srvName = ConfigurationManager.AppSettings["srvName"];
        /// <summary>
        /// URL given to the new push service proxy in Push.
        /// </summary>
        string PushURL = ConfigurationManager.AppSettings["PushURL"];
        /// <summary>
        /// URL given to the old push service proxy in Push.
        /// </summary>
        string PushURLOld = ConfigurationManager.AppSettings["PushURLOld"];
        /// <summary>
        /// Push sends users whose app version is below this value, or does not parse, through the
        /// old push service.
        /// </summary>
        public string oldApp = "4.0.0";
        /// <summary>
        /// When true, the database methods write extra "DBConnection Opened/Closed" rows.
        /// Convert.ToBoolean turns a missing setting into false and throws FormatException for any
        /// other text than true or false, which makes the constructor fail.
        /// </summary>
        bool isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
        /// <summary>
        /// Both connection strings are stored in encrypted form in the config file and are
        /// decrypted here with AesDecryptString. A missing entry makes ConnectionStrings[...] null,
        /// so reading .ConnectionString throws NullReferenceException and no instance can be built.
        /// </summary>
        public Functions()
        {
            connection = encDec.AesDecryptString(ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString, "<connection-aes-key>");
            Logsconnection = encDec.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnection"].ConnectionString, "<connection-aes-key>");
        }

        /// <summary>
        /// Writes one row to AmbassadorProgram_Logs on the log database with this instance's
        /// srvName, the caller's label in FunctionName and free text in Description. Returns true
        /// once the insert runs and false when it throws.
        /// </summary>
        public bool InsertLogs(string Function, string Text)
        {
            try
            {


                // The log stamp is 12 digits (two-digit year, no milliseconds), unlike the
                // 17-digit yyyyMMddHHmmssfff stamps written to the data tables.
                string DateLog = DateTime.Now.ToString("yyMMddHHmmss");
                string ApplicationName = srvName;
                SqlConnection myConnection = new SqlConnection(Logsconnection);
                string strQuery = "Insert into AmbassadorProgram_Logs(ApplicationName,FunctionName,Description,Date) Values(@ApplicationName,@FunctionName,@Description,@DateLog)";
                SqlCommand myCommand = new SqlCommand(strQuery, myConnection);
                if (myConnection.State == ConnectionState.Open)
                {
                    myConnection.Close();
                }
                myConnection.Open();
                myCommand.CommandText = strQuery;

                myCommand.Parameters.Clear();

                myCommand.Parameters.AddWithValue("@ApplicationName", ApplicationName);
                myCommand.Parameters.AddWithValue("@FunctionName", Function);
                myCommand.Parameters.AddWithValue("@Description", Text);
                myCommand.Parameters.AddWithValue("@DateLog", DateLog);


                // The affected-row count is not checked; any insert that runs counts as success.
                var affectedRows = myCommand.ExecuteNonQuery();
                myConnection.Close();





                return true;

            }
            catch (Exception ex)
            {

                // A failed log write is recorded through a fresh instance's InsertErrorLogs. That
                // method writes to the same table but swallows its own failure, so a broken log
                // database ends after one more attempt and does not recurse.
                Functions fn = new Functions();
                fn.InsertErrorLogs("Error Log", ex);
                return false;
            }
        }

        /// <summary>
        /// Same insert as InsertLogs, but the Description holds only exception.Message, without
        /// stack trace or inner exception. Callers that want the inner message pass
        /// ex.InnerException ?? ex.
        /// </summary>
        public bool InsertErrorLogs(string FunctionName, Exception exception)
        {
            try
            {
                string DateLog = DateTime.Now.ToString("yyMMddHHmmss");
                string ApplicationName = srvName;
                SqlConnection myConnection = new SqlConnection(Logsconnection);
                string strQuery = "Insert into AmbassadorProgram_Logs(ApplicationName,FunctionName,Description,Date) Values(@ApplicationName,@FunctionName,@Description,@DateLog)";
                SqlCommand myCommand = new SqlCommand(strQuery, myConnection);
                if (myConnection.State == ConnectionState.Open)
                {
                    myConnection.Close();
                }
                myConnection.Open();
                myCommand.CommandText = strQuery;

                myCommand.Parameters.Clear();

                myCommand.Parameters.AddWithValue("@ApplicationName", ApplicationName);
                myCommand.Parameters.AddWithValue("@FunctionName", FunctionName);
                myCommand.Parameters.AddWithValue("@Description", exception.Message);
                myCommand.Parameters.AddWithValue("@DateLog", DateLog);


                var affectedRows = myCommand.ExecuteNonQuery();
                myConnection.Close();

                return true;

            }
            catch (Exception ex)
            {

                // Returns false without logging again, which ends the
                // InsertLogs-to-InsertErrorLogs chain.
                return false;
            }
        }
        /// <summary>
        /// Checks that a batch can run by wrapping it in BEGIN TRANSACTION ... ROLLBACK TRANSACTION
        /// and executing it through ExecuteQuery, so its changes are rolled back inside the same
        /// batch. For example, "update T set a = 1" runs as "BEGIN TRANSACTION update T set a = 1
        /// ROLLBACK TRANSACTION". True means only that execution raised no exception.
        /// </summary>
        public bool ValidQuery(string Query)
        {
            try
            {
                Query = "BEGIN TRANSACTION " + Query + " ROLLBACK TRANSACTION";
                return ExecuteQuery(Query);

            }
            catch (Exception ex)
            {
                Functions fn = new Functions();
                fn.InsertErrorLogs("Error Log", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs raw SQL text on the main database with no parameters. The affected-row count is
        /// ignored, so true means only that no exception was raised; failures are logged through a
        /// fresh instance and return false.
        /// </summary>
        public bool ExecuteQuery(string Query)
        {
            try
            {
                SqlConnection myConnection = new SqlConnection(connection);
                SqlCommand myCommand = new SqlCommand(Query, myConnection);
                if (myConnection.State == ConnectionState.Open)
                {
                    myConnection.Close();
                }
                myConnection.Open();

                int affectedRows = myCommand.ExecuteNonQuery();

                myConnection.Close();
                return true;

            }
            catch (Exception ex)
            {
                Functions fn = new Functions();
                fn.InsertErrorLogs("Error Log", ex);
                return false;
            }
        }

        /// <summary>
        /// Every log payload in this class is produced here with Newtonsoft.Json.
        /// </summary>
        public string serializeToJSON(Object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Normalises a comma-separated id list before it is spliced into an IN (...) clause. Each
        /// non-blank piece is trimmed, parsed as an invariant-culture decimal and printed back, and
        /// blanks are dropped. Example: " 12, 7,,3.50" becomes "12,7,3.50", since decimal keeps the
        /// trailing zero. A piece that is not a number makes decimal.Parse throw FormatException
        /// into the caller's catch. Null or empty input gives "", which leaves the caller's IN ()
        /// list empty; SQL Server rejects that as a syntax error.
        /// </summary>
        private string ToSafeIdList(string idList)
        {
            if (string.IsNullOrEmpty(idList))
            {
                return "";
            }
            List<string> ids = new List<string>();
            foreach (string id in idList.Split(','))
            {
                if (id.Trim() != "")
                {
                    ids.Add(decimal.Parse(id.Trim(), System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return string.Join(",", ids);
        }

        #region Notfications
        /// <summary>
        /// Decides whether this instance does its work in this run and, when auto-switch is on,
        /// takes over from a stalled peer. It stamps its own srv_dateProcessed, reads every row of
        /// AmbassadorProgram_SrvDetails, and returns true if its own row says ON or if it switched
        /// itself ON. A service counts as stalled when its srv_dateProcessed plus
        /// srv_minutesToNotifyMaintenance minutes is not later than now. Example: with 10 minutes
        /// configured, a row last stamped 12 minutes ago is stalled, and one stamped 8 minutes ago
        /// is not.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool isServiceOn = false;
            try
            {
                // The config is read first. If it comes back null (no row or a read error), the
                // first use of config below throws, and the catch returns whatever isServiceOn
                // holds at that point.
                AmbassadorProgram_Config config = GetAmbassadorProgramConfig();

                // The START row is written before the stamp, so every run leaves a START row even
                // when the stamp fails.
                InsertLogs("checkSrvMaintenanceAndProcess", "START service name = " + this.srvName);
                // This instance stamps its own row before the service list is read. Its row
                // therefore comes back fresh and is not treated as stalled by the loop below.
                string updatestatus = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // updateService returns "True", "False" or "error"; the last two are only logged.
                // The run continues with the old stamp in the table, which other instances may
                // then see as stalled.
                if (updatestatus.Trim().ToLower().Equals("error") || updatestatus.Trim().ToLower().Equals("false"))
                {
                    InsertLogs("ERROR", "Couldnt update dateProcessed for " + this.srvName);
                }
                // A null list (read error) or an empty one skips every check, and the method
                // returns false.
                List<WindowsServiceDescription> srvDetailList = getAmbassadorServicesDetails();
                if (srvDetailList != null && srvDetailList.Count != 0)
                {
                    foreach (WindowsServiceDescription srv in srvDetailList)
                    {
                        // Only this instance's own row sets the initial state. Once isServiceOn is
                        // true, no later row resets it.
                        if (srv.srv_name.Trim().ToLower().Equals(this.srvName.Trim().ToLower()))
                        {
                            if (isServiceOn == false)
                                isServiceOn = doContinueProcess(srv.srv_status);
                        }
                        
                            // This check runs for every row, this instance's own included. With
                            // auto-switch off, stalled rows only raise a back-office notification
                            // in the else branch.
                            if (config.srv_autoSwitch)
                            {
                                // Only a stalled peer whose status is still ON is taken over; a
                                // peer already OFF is skipped. An empty srv_dateProcessed was read
                                // as DateTime.MinValue, so such a row always counts as stalled.
                                // Each stalled ON row is handled in turn, so one run can switch
                                // this instance ON several times and turn several peers OFF.
                                if (srv.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= DateTime.Now && srv.srv_status.Trim().ToUpper().Equals("ON"))
                                {
                                    Predicate<WindowsServiceDescription> lambda = (WindowsServiceDescription s) => s.srv_name == srvName;
                                    // The current instance's row is found by exact srv_name
                                    // equality. When there is no match, an error is logged and
                                    // nothing is switched for this row.
                                    WindowsServiceDescription currentSrv = srvDetailList.Find(lambda);
                                    string updatedb = "";
                                    if (currentSrv != null)
                                    {

                                        // Priority 1 takes over at once: updateService sets this
                                        // instance's srv_status to ON and the stalled peer's to
                                        // OFF in one batch.
                                        if (currentSrv.priority == 1)
                                        {
                                            // The whole service table is logged before the switch,
                                            // so it can be compared with the AFTER SWITCH row
                                            // written later.
                                            InsertLogs("checkSrvMaintenanceAndProcess", "Contact AmbassadorProgram SERVICES STATUS BEFORE SWITCH " + serializeToJSON(srvDetailList));
                                            updatedb = updateService("srv_status", "ON", srv.srv_name);
                                            if (updatedb.Trim().ToLower().Equals("error") || updatedb.Trim().ToLower().Equals("false"))
                                            {
                                                InsertLogs("ERROR", "Couldnt update STATUS for " + this.srvName + " and Down Sevice : " + srv.srv_name);
                                            }
                                            // isServiceOn becomes true even when the update
                                            // reported False or error; only the log row above
                                            // records that failure.
                                            isServiceOn = true;
                                        }
                                        else if (currentSrv.priority == 0)
                                        {
                                            // Priority 0 is rejected with an error row, and this
                                            // instance is not switched.
                                            InsertLogs("Error", "ERROR Invalid Priority 0 for current service srvname = " + srvName);
                                        }
                                        else
                                        {
                                            // Priorities above 1 take over only when every
                                            // existing service with a smaller priority number has
                                            // stalled. Example: at priority 3, if the services at
                                            // priorities 1 and 2 are both stalled, the flag ends
                                            // true; if priority 2 is fresh, the loop breaks with
                                            // false.
                                            bool isPausedBeforeLimit = false;
                                            Predicate<WindowsServiceDescription> prdct = null;
                                            WindowsServiceDescription srvbefore = null;
                                            for (int i = 1; i < currentSrv.priority; i++)
                                            {
                                                // The lambda captures i, but Find runs inside the
                                                // same iteration, so each search uses the current
                                                // value.
                                                prdct = (WindowsServiceDescription s) => s.priority == i;
                                                srvbefore = srvDetailList.Find(prdct);
                                                if (srvbefore != null)
                                                {
                                                    if (srvbefore.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                    {
                                                        isPausedBeforeLimit = true;
                                                    }
                                                    else
                                                    {
                                                        isPausedBeforeLimit = false;
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    // A missing priority only logs a warning and leaves
                                                    // the flag as it was. If no smaller priority exists
                                                    // at all, the flag stays false and nothing is
                                                    // switched.
                                                    InsertLogs("checkSrvMaintenanceAndProcess", "WARNING Invalid Priority Sequence - No services with priority between 1 and " + (currentSrv.priority - 1) + " were found and current service priority is not 1 - Current service will be turned ON " + srv);
                                                }
                                            }

                                            // When every smaller priority is stalled, this
                                            // instance turns itself ON and the stalled peer OFF,
                                            // exactly as in the priority-1 case.
                                            if (isPausedBeforeLimit)
                                            {
                                                updatedb = updateService("srv_status", "ON", srv.srv_name);
                                                if (updatedb.Trim().ToLower().Equals("error") || updatedb.Trim().ToLower().Equals("false"))
                                                {
                                                    InsertLogs("ERROR", "Couldnt update STATUS for " + this.srvName + " and Down Service : " + srv.srv_name);
                                                }
                                                isServiceOn = true;
                                            }
                                        }
                                        // Only an update that returned "True" leads to the re-read
                                        // and the back-office notification. A failed or skipped
                                        // switch sends nothing here.
                                        if (updatedb.Trim().ToLower().Equals("true"))
                                        {
                                            // The table is re-read only for the log. The outer
                                            // loop keeps iterating the list read before the
                                            // switch, so later rows still show their old statuses.
                                            List<WindowsServiceDescription> afterPause = getAmbassadorServicesDetails();
                                            InsertLogs("AmbassadorProgram  SERVICES STATUS AFTER SWITCH", (afterPause == null ? "Get AmbassadorProgram ServicesDetailsReturned NULL" : serializeToJSON(afterPause)));

                                            // SendNotification
                                            Modules_Notifications notification = new Modules_Notifications();
                                            notification.subject = "Service " + srvName + " Maintenance";
                                            // The elapsed time is split into the TimeSpan's Days,
                                            // Hours and Minutes parts. For 1 day, 3 hours and 20
                                            // minutes of silence the text reads "1 Days 3 Hours 20
                                            // minutes".
                                            notification.body = "AutoSwitch Mode " + (config.srv_autoSwitch == true ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (DateTime.Now - srv.srv_dateProcessed).Days
                                                + " Days " + (DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srv.srv_dateProcessed).Minutes + " minutes. Service " + this.srvName + " is turned ON instead at priority : " + currentSrv.priority;

                                            notification.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                            notification.module_name = "Ambassador";
                                            // Both kinds of notification use module_name
                                            // "Ambassador" and priority 1.
                                            notification.priority = 1;

                                            // pushBOModuleNotification returns "True", "False" or
                                            // "error". Both outcomes are logged under the ERROR
                                            // label, with a NOT NOTIFIED or NOTIFIED prefix.
                                            string pushmonitoringnotification = pushBOModuleNotification(notification);
                                            if (pushmonitoringnotification.ToLower().Trim().Equals("false") || pushmonitoringnotification.ToLower().Equals("error"))
                                            {
                                                InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch == true ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (DateTime.Now - srv.srv_dateProcessed).Days
                                                + " Days " + (DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srv.srv_dateProcessed).Minutes + " minutes. Service " + this.srvName + " is turned ON instead at priority : " + currentSrv.priority);
                                            }
                                            else
                                            {
                                                InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch == true ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (DateTime.Now - srv.srv_dateProcessed).Days
                                                + " Days " + (DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srv.srv_dateProcessed).Minutes + " minutes. Service " + this.srvName + " is turned ON instead at priority : " + currentSrv.priority);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        InsertLogs("ERROR", "Couldnt find current service with srvname = " + srvName);
                                    }

                                }
                            }
                            else
                            {

                                // With auto-switch off, any stalled row raises a notification,
                                // whether it is ON or OFF. This instance's own row is included if
                                // its stamp failed. The notification repeats on every run until
                                // the row is fresh again.
                                if (srv.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                {
                                    // Send Notification
                                    Modules_Notifications notification = new Modules_Notifications();
                                    notification.subject = "Service Maintenance";
                                    notification.body = "AutoSwitch Mode " + (config.srv_autoSwitch == true ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (DateTime.Now - srv.srv_dateProcessed).Days
                                        + " Days " + (DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srv.srv_dateProcessed).Minutes + " minutes. Service " + srv.srv_name
                                        + " status is currently " + srv.srv_status;

                                    notification.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                    notification.module_name = "Ambassador";
                                    notification.priority = 1;

                                    string pushmonitoringnotification = pushBOModuleNotification(notification);
                                    if (pushmonitoringnotification.ToLower().Trim().Equals("false") || pushmonitoringnotification.ToLower().Equals("error"))
                                    {
                                        InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch == true ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (DateTime.Now - srv.srv_dateProcessed).Days
                                        + " Days " + (DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srv.srv_dateProcessed).Minutes + " minutes. Service " + srv.srv_name
                                        + " status is currently " + srv.srv_status);
                                    }
                                    else
                                    {
                                        InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch == true ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (DateTime.Now - srv.srv_dateProcessed).Days
                                        + " Days " + (DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - srv.srv_dateProcessed).Minutes + " minutes. Service " + srv.srv_name
                                        + " status is currently " + srv.srv_status);
                                    }
                                }
                            }
                        }
                    
                }
                else
                {
                    // Without a service list the run is not allowed to proceed, and the method
                    // returns false.
                    InsertLogs("ERROR", "Process will not run : services list nullOrEmpty");
                }
                InsertLogs("END", "Is Service On = " + isServiceOn.ToString());
                // True here means the caller may go on with its work for this run.
                return isServiceOn;
            }
            catch (Exception ex)
            {
                // On an exception the method still returns the value reached so far, so an error
                // after this instance's own ON row was seen still lets the caller go on.
                InsertLogs("ERROR", "Is Service On = " + isServiceOn.ToString() + " - Exception message : " + ex.Message);
                return isServiceOn;
            }
            finally { }
        }

        /// <summary>
        /// Inserts one row into Modules_Notifications with the pop-up flag set and the read flag
        /// cleared, and reads the new id back through OUTPUT inserted.id. Returns "True" when that
        /// id is at least 1, "False" otherwise, and "error" on any exception.
        /// </summary>
        public string pushBOModuleNotification(Modules_Notifications notification)
        {

            SqlCommand cmd = null;
            SqlConnection connection = null;
            try
            {

                InsertLogs("pushBOModuleNotification", "START notification : " + serializeToJSON(notification));

                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                // OUTPUT inserted.id returns the new row's id from the same statement that inserts
                // it, so no second query is needed.
                string sql = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead) "
                                + " output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead) ";
                
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                // With isTrace on, one more log row is written before the open; the connection
                // opens in both branches.
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@module_name", notification.module_name);
                cmd.Parameters.AddWithValue("@subject", notification.subject);
                cmd.Parameters.AddWithValue("@body", notification.body);
                cmd.Parameters.AddWithValue("@priority", notification.priority);
                cmd.Parameters.AddWithValue("@date", notification.date);
                cmd.Parameters.AddWithValue("@isNotificationPopUp", true);
                cmd.Parameters.AddWithValue("@isRead", false);
                // ExecuteScalar returns the first column of the first output row. The cast needs
                // that value to be an int; any other type throws InvalidCastException, and the
                // method returns "error".
                int idInserted = (int)cmd.ExecuteScalar();

                connection.Close();
                string isInserted = (idInserted >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Closed");
                }
                InsertLogs("pushBOModuleNotification", "END Notification Added :  " + isInserted + ", GeneratedID : " + idInserted);
                return isInserted;
            }
            catch (Exception ex)
            {
                InsertLogs("pushBOModuleNotification", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {

                // This finally block closes the connection if an exception left it open; on the
                // normal path it is already closed. The same block ends most database methods
                // below.
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sets one column of this instance's AmbassadorProgram_SrvDetails row. field is spliced
        /// into the SQL text as a column name while value travels as a parameter, so callers pass
        /// fixed column names (srv_dateProcessed and srv_status here). Returns "True" if any row
        /// changed, "False" if none did, and "error" on an exception; callers compare these
        /// lowercased.
        /// </summary>
        private string updateService(string field, string value, string downSrvName = "")
        {
            SqlCommand cmd = null;
            SqlConnection connection = null;
            try
            {



                // The log shows this instance's srvName, not downSrvName.
                InsertLogs("updateService", "START Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();

                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                // An empty downSrvName (the default) selects the single-statement form.
                if (downSrvName.Equals(""))
                {
                    string sql = "update AmbassadorProgram_SrvDetails set " + field + " =@value " + "where srv_name=@srvName";
                    cmd.CommandText = sql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    // Two statements in one batch: this instance's row gets the new value, and the
                    // named service's srv_status becomes OFF. They are sent together without an
                    // explicit transaction.
                    string sql = "update AmbassadorProgram_SrvDetails set " + field + " =@value " + "where srv_name=@srvName " +
                        " update AmbassadorProgram_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    cmd.CommandText = sql;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@OFF", "OFF");
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    cmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }
                // In the two-statement form ExecuteNonQuery returns the sum of both counts, so one
                // changed row in either statement already gives "True".
                int rows_affected = cmd.ExecuteNonQuery();

                connection.Close();
                // bool.ToString gives "True" or "False", which callers lowercase before comparing.
                string isUpdated = (rows_affected >= 1).ToString();
                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Closed");
                }
                InsertLogs("updateService", "END Update Status : " + isUpdated);
                return isUpdated;
            }
            catch (Exception ex)
            {
                InsertLogs("updateService", "ERROR Exception message : " + ex.Message);
                return "error";
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads every row of AmbassadorProgram_SrvDetails into WindowsServiceDescription objects.
        /// Returns an empty list for an empty table and null on any error;
        /// checkSrvMaintenanceAndProcess treats both cases the same.
        /// </summary>
        private List<WindowsServiceDescription> getAmbassadorServicesDetails()
        {
            List<WindowsServiceDescription> listofservices = null;
            WindowsServiceDescription srv = null;
            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("getAmbassadorServicesDetails", "START No Parameters are available");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                listofservices = new List<WindowsServiceDescription>();

                string sql = "select * from AmbassadorProgram_SrvDetails ";
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("getAmbassadorServicesDetails", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                // HasRows guards the loop, so an empty table returns the empty list created above.
                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        srv = new WindowsServiceDescription();
                        srv.id = rs["id"] == null ? 0 : Int32.Parse(rs["id"].ToString());
                        // Date columns hold 17-digit yyyyMMddHHmmssfff text. An empty value
                        // becomes DateTime.MinValue; any other text that does not fit the format
                        // makes ParseExact throw, and the whole read returns null.
                        srv.srv_dateCreated = rs["srv_dateCreated"] == null ? DateTime.MinValue : rs["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rs["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        srv.srv_dateProcessed = rs["srv_dateProcessed"] == null ? DateTime.MinValue : rs["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rs["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null);
                        srv.srv_name = rs["srv_name"] == null ? "" : rs["srv_name"].ToString();
                        srv.srv_status = rs["srv_status"] == null ? "" : rs["srv_status"].ToString();
                        // srv_TreatedBy becomes 0 when the column is NULL.
                        srv.srv_TreatedBy = rs["srv_TreatedBy"] == DBNull.Value ? 0 : Int32.Parse(rs["srv_TreatedBy"].ToString());
                        // priority drives the takeover order in checkSrvMaintenanceAndProcess: 1
                        // takes over at once, higher numbers wait until all smaller ones have
                        // stalled, and 0 is rejected.
                        srv.priority = rs["priority"] == null ? 0 : Int32.Parse(rs["priority"].ToString());
                        listofservices.Add(srv);
                    }
                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("getAmbassadorServicesDetails", "DBConnection Closed");
                }
                InsertLogs("getAmbassadorServicesDetails", "END Returned services : " + serializeToJSON(listofservices));
                return listofservices;
            }
            catch (Exception ex)
            {
                InsertLogs("getAmbassadorServicesDetails", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }
        /// <summary>
        /// True only for "ON" after trimming, in any letter case. " on " passes; "OFF" and "" do
        /// not; a null status throws NullReferenceException.
        /// </summary>
        private bool doContinueProcess(string status)
        {
            return (status.Trim().ToUpper().Equals("ON"));
        }

        /// <summary>
        /// Loads AmbassadorProgram_Config into one object. Each row read replaces the previous
        /// object, so with several rows the last one read wins; with no rows the result is null, as
        /// it is on any error. UpdateAmbassadorClient, RegularPushPayment and
        /// UpdateProfessionalAmbassador reload it on every call.
        /// </summary>
        public AmbassadorProgram_Config GetAmbassadorProgramConfig()
        {

            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            AmbassadorProgram_Config config = null;
            try
            {
                InsertLogs("GetAmbassadorProgramConfig", "START No Parameters are available");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = "select * from AmbassadorProgram_Config ";
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorConfig", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        config = new AmbassadorProgram_Config();
                        // Every numeric and boolean column must be non-NULL. DBNull.ToString()
                        // gives empty text, which int.Parse, Convert.ToDecimal and
                        // Convert.ToBoolean reject with FormatException, and the load then returns
                        // null.
                        config.srv_minutesToNotifyMaintenance = rs["srv_minutesToNotifyMaintenance"] == null ? 0 : int.Parse(rs["srv_minutesToNotifyMaintenance"].ToString());
                        config.srv_MsTimeDelay = rs["srv_MsTimeDelay"] == null ? 0 : int.Parse(rs["srv_MsTimeDelay"].ToString());
                        // Bit columns come through the reader as bools whose text is "True" or
                        // "False", which Convert.ToBoolean reads back.
                        config.srv_autoSwitch = rs["srv_autoSwitch"] == null ? false : Convert.ToBoolean(rs["srv_autoSwitch"].ToString());

                        config.Regular_Amountdemocycle = rs["Regular_Amountdemocycle"] == null ? 0 : Convert.ToDecimal(rs["Regular_Amountdemocycle"].ToString());
                        config.Regular_Amountfisrtcycle = rs["Regular_Amountfisrtcycle"] == null ? 0 : Convert.ToDecimal(rs["Regular_Amountfisrtcycle"].ToString());
                        config.Regular_Amountsecondcycle = rs["Regular_Amountsecondcycle"] == null ? 0 : Convert.ToDecimal(rs["Regular_Amountsecondcycle"].ToString());
                        config.Regular_Actionsdemocycle = rs["Regular_Actionsdemocycle"] == null ? 0 : int.Parse(rs["Regular_Actionsdemocycle"].ToString());
                        config.Regular_Actionsfisrtcycle = rs["Regular_Actionsfisrtcycle"] == null ? 0 : int.Parse(rs["Regular_Actionsfisrtcycle"].ToString());
                        config.Regular_Actionssecondcycle = rs["Regular_Actionssecondcycle"] == null ? 0 : int.Parse(rs["Regular_Actionssecondcycle"].ToString());
                        config.Regular_DemoDuration = rs["Regular_DemoDuration"] == null ? 0 : int.Parse(rs["Regular_DemoDuration"].ToString());
                        config.Regular_CycleDuration = rs["Regular_CycleDuration"] == null ? 0 : int.Parse(rs["Regular_CycleDuration"].ToString());
                        // Datecreated and ReminderDatetreated are kept as raw text, with no date
                        // parsing.
                        config.Datecreated = rs["Datecreated"] == null ? "" : rs["Datecreated"].ToString();
                        config.Professional_AmountPerUser = rs["Professional_AmountPerUser"] == null ? 0 : Convert.ToDecimal(rs["Professional_AmountPerUser"].ToString());
                        config.Professional_PaymentDay = rs["Professional_PaymentDay"] == null ? 0 : int.Parse(rs["Professional_PaymentDay"].ToString());
                        config.Regular_FirstdemoNotification = rs["Regular_FirstdemoNotification"] == null ? false : Convert.ToBoolean(rs["Regular_FirstdemoNotification"].ToString());
                        config.Regular_SeconddemoNotification = rs["Regular_SeconddemoNotification"] == null ? false : Convert.ToBoolean(rs["Regular_SeconddemoNotification"].ToString());
                        config.Regular_FirstdemoInbox = rs["Regular_FirstdemoInbox"] == null ? false : Convert.ToBoolean(rs["Regular_FirstdemoInbox"].ToString());
                        config.Regular_SeconddemoInbox = rs["Regular_SeconddemoInbox"] == null ? false : Convert.ToBoolean(rs["Regular_SeconddemoInbox"].ToString());
                        config.Regular_DayofFirstNotification = rs["Regular_DayofFirstNotification"] == null ? 0 : int.Parse(rs["Regular_DayofFirstNotification"].ToString());
                        config.Regular_DayofSecondNotification = rs["Regular_DayofSecondNotification"] == null ? 0 : int.Parse(rs["Regular_DayofSecondNotification"].ToString());
                        config.Regular_Genuine = rs["Regular_Genuine"] == null ? 0 : int.Parse(rs["Regular_Genuine"].ToString());
                        config.Regular_Specific = rs["Regular_Specific"] == null ? 0 : int.Parse(rs["Regular_Specific"].ToString());
                        config.Regular_ChildCount = rs["Regular_ChildCount"] == null ? 0 : int.Parse(rs["Regular_ChildCount"].ToString());
                        config.Regular_Genuine_Second = rs["Regular_Genuine_Second"] == null ? 0 : int.Parse(rs["Regular_Genuine_Second"].ToString());
                        config.Regular_Specific_Second = rs["Regular_Specific_Second"] == null ? 0 : int.Parse(rs["Regular_Specific_Second"].ToString());
                        config.Regular_ChildCount_Second = rs["Regular_ChildCount_Second"] == null ? 0 : int.Parse(rs["Regular_ChildCount_Second"].ToString());
                        config.Regular_MonthlyAmount = rs["Regular_MonthlyAmount"] == null ? 0 : Convert.ToDecimal(rs["Regular_MonthlyAmount"].ToString());
                        config.Regular_DailyReminderNotification = rs["Regular_DailyReminderNotification"] == null ? false : Convert.ToBoolean(rs["Regular_DailyReminderNotification"].ToString());
                        config.ReminderDatetreated = rs["ReminderDatetreated"] == null ? "" : rs["ReminderDatetreated"].ToString();
                        config.Regular_DailyReminderNotificationHour = rs["Regular_DailyReminderNotificationHour"] == null ? 0 : int.Parse(rs["Regular_DailyReminderNotificationHour"].ToString());
                    }
                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorConfig", "DBConnection Closed");
                }
                InsertLogs("GetAmbassadorConfig", "AmbassadorProgramConfig : " + serializeToJSON(config));
                return config;
            }
            catch (Exception ex)
            {
                InsertLogs("GetAmbassadorConfig", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Stamps ReminderDatetreated with the current 17-digit time on every row of
        /// AmbassadorProgram_Config, since the update has no WHERE clause. Returns true once the
        /// statement runs, however many rows changed.
        /// </summary>
        public bool UpdateAmbassadorProgramConfig()
        {

            SqlCommand cmd = null;
            SqlConnection connection = null;
            try
            {

                string ReminderDatetreated = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                InsertLogs("UpdateAmbassadorProgramConfig", "START No Parameters are available");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = "update AmbassadorProgram_Config  set ReminderDatetreated=@ReminderDatetreated";
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("UpdateAmbassadorProgramConfig", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@ReminderDatetreated", ReminderDatetreated);
                cmd.ExecuteNonQuery();
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("UpdateAmbassadorProgramConfig", "DBConnection Closed");
                }
                InsertLogs("UpdateAmbassadorProgramConfig", "UpdateAmbassadorProgramConfig ReminderDatetreated successfuly updated");
                return true;
            }
            catch (Exception ex)
            {
                InsertLogs("UpdateAmbassadorProgramConfig", "ERROR Exception message : " + ex.Message);
                return false;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the message templates for push notifications of the AmbassadorProgram form with
        /// isLatin = 1. Callers pick one by its Functions value and read .CurrentText from
        /// FirstOrDefault, so a missing template makes them throw NullReferenceException into their
        /// own catch. Returns an empty list when there are no rows and null on error.
        /// </summary>
        public List<DynamicText> GetAmbassadorDynamicText()
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            List<DynamicText> Dynamictextlst = new List<DynamicText>();
            try
            {
                InsertLogs("GetAmbassadorDynamicText", "Getting AmbassadorDynamicText");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = "select * from DynamicText where Event = 'send Push Notification' and Form = 'AmbassadorProgram' and isLatin=1";
                InsertLogs("GetAmbassadorDynamicText", "query: " + sql);
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorDynamicText", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {
                    while (rs.Read())
                    {
                        DynamicText modal = new DynamicText();
                        // ID, ClientType and IsLatin are parsed from text, so a NULL in any of
                        // them throws, and the method returns null.
                        modal.ID = rs["ID"] == null ? 0 : Convert.ToDecimal(rs["ID"].ToString());
                        modal.ClientType = rs["ClientType"] == null ? (byte)0 : Convert.ToByte(rs["ClientType"].ToString());
                        modal.Form = rs["Form"] == null ? "" : rs["Form"].ToString();
                        modal.Functions = rs["Functions"] == null ? "" : rs["Functions"].ToString();
                        modal.Event = rs["Event"] == null ? "" : rs["Event"].ToString();
                        modal.CurrentText = rs["CurrentText"] == null ? "" : rs["CurrentText"].ToString();
                        modal.IsLatin = rs["IsLatin"] == null ? (byte)0 : Convert.ToByte(rs["IsLatin"].ToString());
                        Dynamictextlst.Add(modal);
                    }
                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorDynamicText", "DBConnection Closed");
                }

                InsertLogs("GetAmbassadorDynamicText", "Dynamic Text : " + serializeToJSON(Dynamictextlst));
                return Dynamictextlst;
            }
            catch (Exception ex)
            {
                InsertLogs("GetAmbassadorDynamicText", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Fills MobileNo, Name and Account into the matching entries of the caller's Userslst, in
        /// place, from User_master joined to Wallets, and returns that same list. A user with
        /// several wallets gets the Account of the last row read, and a user with no wallet row is
        /// left unchanged.
        /// </summary>
        public List<Users> GetUserInfo(List<Users> Userslst, string UserIDList)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("GetUserInfo", " Userslst: " + serializeToJSON(Userslst) +
                    ",UserIDList: " + UserIDList);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();

                // With SQL Server's default null handling, Fname + ' ' + Lname is NULL when either
                // part is NULL, and the reader then stores "". An empty UserIDList leaves IN ()
                // empty; SQL Server rejects that, and the method returns null.
                string sql = @"SELECT User_master.UserID,User_master.MobileNo,User_master.Fname +' ' + User_master.Lname As Name,Wallets.Number As Account
                                FROM User_master
                                INNER JOIN Wallets ON User_master.userID=Wallets.UserID
                                where User_master.UserID in(" + ToSafeIdList(UserIDList) + ");";

                InsertLogs("GetUserInfo", "query: " + sql);
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetUserInfo", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {
                    while (rs.Read())
                    {
                        decimal UserID = rs["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rs["UserID"].ToString());
                        string MobileNo = rs["MobileNo"] == DBNull.Value ? "" : rs["MobileNo"].ToString();
                        string Name = rs["Name"] == DBNull.Value ? "" : rs["Name"].ToString();
                        string Account = rs["Account"] == DBNull.Value ? "" : rs["Account"].ToString();

                        // Each of these three lines searches Userslst again and finds the same
                        // first match. A returned UserID that is missing from Userslst makes
                        // FirstOrDefault return null, the assignment throws, and the method
                        // returns null.
                        Userslst.Where(o => o.UserID == UserID).FirstOrDefault().MobileNo = MobileNo;
                        Userslst.Where(o => o.UserID == UserID).FirstOrDefault().Name = Name;
                        Userslst.Where(o => o.UserID == UserID).FirstOrDefault().Account = Account;

                    }
                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetUserInfo", "DBConnection Closed");
                }
                InsertLogs("GetUserInfo", "Userslst : " + serializeToJSON(Userslst));
                return Userslst;
            }
            catch (Exception ex)
            {
                InsertLogs("GetUserInfo", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Increments SystemIDs.LastTransactionID and reads the new value back through OUTPUT
        /// INSERTED in the same UPDATE, so no other update can come between the increment and the
        /// read. Returns the new value when it is positive and 0 otherwise; errors also give 0 and
        /// are not logged. The UPDATE has no WHERE clause, so every row of SystemIDs is incremented
        /// and only the first output row is read.
        /// </summary>
        public int GetTranIDonSimulation()
        {
            SqlConnection myConnection = new SqlConnection(connection);
            int intTransSimID = 0;
            try
            {
                if (myConnection.State == ConnectionState.Open)
                {
                    myConnection.Close();
                }
                myConnection.Open();
                if (myConnection.State == ConnectionState.Open)
                {
                    string strQuery = "UPDATE SystemIDs SET LastTransactionID = LastTransactionID + 1 OUTPUT INSERTED.LastTransactionID";
                    InsertLogs("GetTranIDonSimulation", "strQuery : " + strQuery);
                    SqlCommand myCommand = new SqlCommand(strQuery, myConnection);
                    SqlDataReader myReader = myCommand.ExecuteReader();

                    if (myReader != null)
                    {
                        if (myReader.HasRows)
                        {
                            if (myReader.Read())
                            {
                                intTransSimID = Convert.ToInt32(myReader["LastTransactionID"].ToString());
                                // The connection is closed while the reader is still open, which
                                // also ends the reader.
                                myConnection.Close();
                                if (intTransSimID > 0)
                                {
                                    InsertLogs("GetTranIDonSimulation", "LastTransactionID : " + intTransSimID);
                                    return intTransSimID;
                                }

                            }
                        }
                    }
                    myConnection.Close();
                }
                return 0;
            }
            catch (Exception ex)
            {
                myConnection.Close();
                return 0;
            }
        }

        /// <summary>
        /// Configures a KeyGenerator with no letters, the ten digits and a length of intDigits, and
        /// returns what GeneratenNumeric produces. Push appends five of these digits to its
        /// timestamp to build a reference number.
        /// </summary>
        public string GenerateRandomNumbers(int intDigits)
        {
            KeyGenerator g = new KeyGenerator();
            g.KeyLetters = "";
            g.KeyNumbers = "0123456789";
            g.KeyChars = intDigits;
            string keyRandom = g.GeneratenNumeric();

            return keyRandom;
        }

        /// <summary>
        /// Returns the whole calendar days between a stored 17-digit timestamp and today.
        /// PROFESSIONALS reads the active ambassador row's DateTreated, REGULAR reads the active
        /// client row's DateTreated, and DELETED reads the client row's DateEnrolled whatever its
        /// status; the type match ignores case. Any other type leaves sql null, the reader call
        /// throws, and the method returns 0, as it also does for no row or a NULL date.
        /// </summary>
        public long GetDiffrenceFrom(decimal UserID, string type)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("GetDiffrenceFrom", " UserID: " + UserID + ",type: " + type);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = null;
                if (type.ToUpper() == "PROFESSIONALS")
                {
                    // The nested stuff calls turn yyyyMMddHHmmssfff into "yyyyMMdd HH:mm:ss:fff"
                    // so convert can read it as a datetime. format(..., 'MM/dd/yyyy') then drops
                    // the time, so DATEDIFF counts date changes only. Example: a value from 23:59
                    // yesterday gives 1 at 00:01 today.
                    sql = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassadors where AmbassadorUserID=@UserID and Status='Active'";
                }
                else if (type.ToUpper() == "REGULAR")
                {
                    sql = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassadors_Clients where ClientUserID=@UserID and Status='Active'";
                }
                else if (type.ToUpper() == "DELETED")
                {
                    sql = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateEnrolled,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassadors_Clients where ClientUserID=@UserID ";
                }

                InsertLogs("GetDiffrenceFrom", " query: " + sql);

                // Parameters can be attached before the connection and text are set; they are sent
                // when the reader runs.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetDiffrenceFrom", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                long Difference = 0;
                if (rs.HasRows)
                {
                    // With several matching rows the last one read wins.
                    while (rs.Read())
                    {
                        Difference = rs["Difference"] == DBNull.Value ? 0 : long.Parse(rs["Difference"].ToString());
                    }
                }
                InsertLogs("GetDiffrenceFrom", " UserID: " + UserID + ",Difference: " + Difference);
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetDiffrenceFrom", "DBConnection Closed");
                }
                return Difference;
            }
            catch (Exception ex)
            {
                InsertLogs("GetDiffrenceFrom", "ERROR Exception message : " + ex.Message);

                return 0;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Lists active ambassadors whose DateTreated is at least 24 days old and whose
        /// ReminderNotified is at least one calendar day old, with first name, specific-action
        /// count and cycle. RegularPushPayment works through this list. A NULL ReminderNotified
        /// makes the day difference NULL, and that ambassador is left out.
        /// </summary>
        public List<RegularAmbassadorUser> GetRegularUserList()
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("GetRegularUserList", "Getting Regular UserList");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                List<RegularAmbassadorUser> Userslst = new List<RegularAmbassadorUser>();
                string sql = null;

                // Both day counts use the same text-to-date conversion as GetDiffrenceFrom. The
                // 24-day floor here is separate from the 28-day payout check in
                // RegularPushPayment, so ambassadors at 24 to 27 days get reminder texts but no
                // payment.
                sql = @"
                            select * from(
                                                    SELECT m.Fname,a.Regular_SpecificActions,a.AmbassadorUserID,DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(a.DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) As diffrence,DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(a.ReminderNotified,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE()) as ReminderDays,a.cycle from users_Ambassadors a join user_master m on m.userid=a.AmbassadorUserID where a.Status ='Active'
                                                    ) as d where d.diffrence>=24 and d.ReminderDays>=1
                            ";

                InsertLogs("GetRegularUserList", "GetUserLGetRegularUserListist query: " + sql);

                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetRegularUserList", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {
                    while (rs.Read())
                    {
                        RegularAmbassadorUser modal = new RegularAmbassadorUser();
                        modal.AmbassadorUserID = rs["AmbassadorUserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rs["AmbassadorUserID"].ToString());
                        modal.Diffrence = rs["Diffrence"] == DBNull.Value ? 0 : Convert.ToDecimal(rs["Diffrence"].ToString());
                        modal.Regular_SpecificActions = rs["Regular_SpecificActions"] == null ? 0 : Convert.ToInt32(rs["Regular_SpecificActions"].ToString());
                        modal.cycle = rs["cycle"] == null ? 0 : Convert.ToInt32(rs["cycle"].ToString());
                        modal.Fname = rs["Fname"] == null ? "" : rs["Fname"].ToString();
                        Userslst.Add(modal);
                    }
                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetRegularUserList", "DBConnection Closed");
                }
                InsertLogs("GetRegularUserList", "User List : " + serializeToJSON(Userslst));
                return Userslst;
            }
            catch (Exception ex)
            {
                InsertLogs("GetRegularUserList", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the stored procedure GetChildAmbassadorActionList for one client, with a day window
        /// and Details = 0, and keeps only rows whose Weekof is above 0. RegularAmbassadorChild
        /// later filters and buckets these rows by Weekof. On error the inner exception, when there
        /// is one, is logged and null is returned, so the caller's next LINQ call throws.
        /// </summary>
        public List<AmbassadorActionsByDay> GetAmbassadorChildActions(decimal UserID, long NumberofDays)
        {

            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("GetAmbassadorChildActions", "UserID: " + UserID + ",NumberofDays:" + NumberofDays);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                // With CommandType.StoredProcedure, CommandText is the procedure name and the
                // parameters are passed to it by name.
                cmd.CommandText = "GetChildAmbassadorActionList";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Numberofdays", NumberofDays);
                cmd.Parameters.AddWithValue("@Details", 0);
                cmd.Connection = connection;
                // CommandTimeout is in seconds, so the procedure may run for up to 1000 seconds
                // before the call fails.
                cmd.CommandTimeout = 1000;
                connection.Open();
                List<AmbassadorActionsByDay> Listofactions = new List<AmbassadorActionsByDay>();
                rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    AmbassadorActionsByDay mod = new AmbassadorActionsByDay();
                    mod.AdditionalInfo = rs["AdditionalInfo"] == DBNull.Value ? "" : rs["AdditionalInfo"].ToString();
                    mod.UserID = rs["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rs["UserID"].ToString());
                    mod.Description = rs["Description"] == DBNull.Value ? "" : rs["Description"].ToString();
                    mod.Weekof = rs["Weekof"] == DBNull.Value ? 0 : int.Parse(rs["Weekof"].ToString());
                    if (mod.Weekof > 0)
                    {
                        Listofactions.Add(mod);
                    }
                }
                InsertLogs("GetAmbassadorChildActions", "CurrentAmbassadorChildslst: " + serializeToJSON(Listofactions));
                return Listofactions;

            }
            catch (Exception ex)
            {
                // The inner exception is logged when there is one, else the exception itself.
                InsertErrorLogs("GetAmbassadorChildActions", ex.InnerException ?? ex);

                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads push details (token, device model, app version, gender, text flag) for the ids in
        /// UserID. The inner join to user_lite means a user without a user_lite row is not
        /// returned, so Push finds no device for that user. Returns null on error, including for an
        /// empty id list.
        /// </summary>
        public List<User_Master> GetUsers(string UserID)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("GetUsers", "Getting Users " + UserID);
                List<User_Master> Userslst = new List<User_Master>();

                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = null;

                sql = "SELECT  m.AppVersion,Concat(m.Fname,' ',m.Lname) as Name,m.UserID,m.Model,m.Token,m.isLatinText,lite.gender from User_master m join user_lite lite on lite.userid = m.userid where m.UserID in(" + ToSafeIdList(UserID) + ");";


                InsertLogs("GetUsers", "query: " + sql);

                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetUsers", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {
                    while (rs.Read())
                    {
                        User_Master modal = new User_Master();
                        modal.UserID = rs["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rs["UserID"].ToString());
                        modal.Model = rs["Model"] == DBNull.Value ? "" : rs["Model"].ToString();
                        modal.Token = rs["Token"] == DBNull.Value ? "" : rs["Token"].ToString();
                        // A NULL isLatinText becomes empty text, which Convert.ToByte rejects, so
                        // the whole read returns null.
                        modal.isLatinText = rs["isLatinText"] == null ? (byte)0 : Convert.ToByte(rs["isLatinText"].ToString());
                        // NULL gender defaults to "Male", and a NULL AppVersion defaults to
                        // "1.0.0", which Push sends through the old push service.
                        modal.Gender = rs["Gender"] == DBNull.Value ? "Male" : rs["Gender"].ToString();
                        modal.AppVersion = rs["AppVersion"] == DBNull.Value ? "1.0.0" : rs["AppVersion"].ToString();
                        Userslst.Add(modal);
                    }
                }

                InsertLogs("GetUsers", "master: " + serializeToJSON(Userslst));
                return Userslst;
            }
            catch (Exception ex)
            {
                InsertErrorLogs("GetUsers", ex.InnerException ?? ex);

                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Replaces the transaction id in each MERCHANTEXTERNAL action's AdditionalInfo with the
        /// branch value named in that merchant's customization. Later distinct counts over
        /// (AdditionalInfo, Description) then treat purchases at one branch as one. Other actions
        /// pass through unchanged. A MERCHANTEXTERNAL action is dropped from the result when its
        /// transaction is not found, its receiver has no customization row, or that row has neither
        /// a Branch nor a BranchCode key.
        /// </summary>
        public List<AmbassadorActionsByDay> GetWallettoExternal(List<AmbassadorActionsByDay> ListofActions)
        {


            try
            {
                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(ListofActions));
                // For MERCHANTEXTERNAL actions, AdditionalInfo holds a numeric transaction id; it
                // is parsed with long.Parse below, and any other text sends the method to its
                // catch.
                List<string> transimIdlist = ListofActions.Where(o => o.Description.ToUpper() == "MERCHANTEXTERNAL").Select(o => o.AdditionalInfo).ToList();
                InsertLogs("GetWallettoExternal", "TransimIdlist : " + serializeToJSON(transimIdlist));
                string Idlist = null;
                foreach (string id in transimIdlist) // Loop through List with foreach.
                {
                    // Appending to a null string treats it as empty, so ids 101 and 102 build
                    // "101,102,", and the trailing comma is removed below.
                    Idlist += id + ",";

                }
                // remove last , 
                if (Idlist != "" && Idlist != null)
                {
                    if (Idlist[Idlist.Length - 1] == ',')
                        Idlist = Idlist.Remove(Idlist.Length - 1);
                }


                List<AmbassadorActionsByDay> newlist = new List<AmbassadorActionsByDay>();
                // A null result (read error) makes the Where below throw, and the catch returns
                // the input list.
                List<TransactionsAdditionalInfo> TransactionsInfoList = getTransactionsAdditionalInfo(Idlist);
                foreach (AmbassadorActionsByDay action in ListofActions)
                {
                    if (action.Description.ToUpper() == "MERCHANTEXTERNAL")
                    {
                        // Each info row's TranSimID is compared with the action's id parsed as a
                        // 64-bit number.
                        TransactionsAdditionalInfo info = TransactionsInfoList.Where(o => o.TranSimID == long.Parse(action.AdditionalInfo)).FirstOrDefault();
                        InsertLogs("GetWallettoExternal", "info : " + serializeToJSON(info));
                        if (info != null)
                        {
                            // The customization table is read again for every matching action.
                            var CustomizedMerchants = getCustomizedMerchants();
                            // The customization is keyed by merchant id, matched against the
                            // transaction's ReceiverID.
                            CustomizedMerchant custmerchant = CustomizedMerchants.Where(o => o.MerchantID == info.ReceiverID).FirstOrDefault();
                            if (custmerchant != null)
                            {
                                if (custmerchant.AmbassadorCustomizations != null)
                                {
                                    if (custmerchant.AmbassadorCustomizations.Keys.Contains("Branch"))
                                    {
                                        
                                        // The transaction's AdditionalInfo is wrapped as the value
                                        // of a fields property and decoded with
                                        // System.Web.Helpers.Json, and the customization's value
                                        // names the property to read. Example: AdditionalInfo
                                        // {"br":"B1"} with Branch mapped to "br" gives "B1".
                                        // Branch is checked before BranchCode, so Branch wins when
                                        // both keys exist.
                                        dynamic chilFilterobj = Json.Decode("{\"fields\":" + info.AdditionalInfo + "}");
                                        string key = custmerchant.AmbassadorCustomizations["Branch"];
                                        string customizedBranch = chilFilterobj.fields[key];

                                        InsertLogs("GetWallettoExternal", "customizedBranch : " + customizedBranch);
                                        // Example: two external purchases, transactions 101 and
                                        // 102 at branch B1, both become ("B1", MERCHANTEXTERNAL)
                                        // and count once later.
                                        action.AdditionalInfo = customizedBranch;
                                        newlist.Add(action);
                                    }
                                    else if (custmerchant.AmbassadorCustomizations.Keys.Contains("BranchCode"))
                                    {
                                        dynamic chilFilterobj = Json.Decode("{\"fields\":" + info.AdditionalInfo + "}");
                                        string key = custmerchant.AmbassadorCustomizations["BranchCode"];
                                        string customizedBranchCode = chilFilterobj.fields[key];

                                        InsertLogs("GetWallettoExternal", "customizedBranchCode : " + customizedBranchCode);
                                        action.AdditionalInfo = customizedBranchCode;
                                        newlist.Add(action);
                                        InsertLogs("GetWallettoExternal", "action : " + serializeToJSON(action));
                                    }
                                }
                            }



                        }
                    }
                    else
                    {
                        // Actions of any other description are kept unchanged and in their
                        // original order.
                        newlist.Add(action);
                    }
                }

                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(newlist));
                InsertLogs("GetWallettoExternal", "ListofActions : " + newlist.Count());
                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(ListofActions));
                InsertLogs("GetWallettoExternal", "ListofActions : " + ListofActions.Count());
                return newlist;

            }
            catch (Exception ex)
            {
                InsertLogs("GetWallettoExternal", "ERROR Exception message : " + ex.Message);
                // On failure the original list comes back, but its action objects are the same
                // ones edited above, so some may already hold a branch instead of a transaction
                // id.
                return ListofActions;
            }
        }
        /// <summary>
        /// Reads every Merchant_Customizations row. AmbassadorCustomizations JSON becomes a
        /// string-to-string dictionary, or null when the column is NULL. JSON that does not fit
        /// that shape throws, and the method returns null, which makes GetWallettoExternal throw
        /// into its own catch.
        /// </summary>
        public List<CustomizedMerchant> getCustomizedMerchants()
        {
            List<CustomizedMerchant> listofmerchants = null;
            CustomizedMerchant merch = null;
            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                cmd = new SqlCommand();
                connection = new SqlConnection(this.connection);
                listofmerchants = new List<CustomizedMerchant>();
                InsertLogs("getCustomizedMerchants", "getCustomizedMerchants");
                string sql = "select * from Merchant_Customizations ";
                cmd.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }

                connection.Open();
                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        merch = new CustomizedMerchant();
                        merch.MerchantID = rs["MerchantID"] == DBNull.Value ? 0 : int.Parse(rs["MerchantID"].ToString());
                        merch.ObjectFormat = rs["ObjectFormat"] == DBNull.Value ? "" : rs["ObjectFormat"].ToString();
                        merch.AmbassadorCustomizations = rs["AmbassadorCustomizations"] == DBNull.Value ? null :
                                        deserializeJSON<Dictionary<string, string>>(rs["AmbassadorCustomizations"].ToString());
                        listofmerchants.Add(merch);
                    }

                }
                connection.Close();
                InsertLogs("getCustomizedMerchants", "getCustomizedMerchants: " + serializeToJSON(listofmerchants));
                return listofmerchants;
            }
            catch (Exception ex)
            {
                InsertLogs("getCustomizedMerchants", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Uses the instance's JavaScriptSerializer and does not catch: text that cannot become T
        /// throws to the caller.
        /// </summary>
        public T deserializeJSON<T>(string str)
        {
            T retObj = JSONserializer.Deserialize<T>(str);
            return retObj;
        }
        /// <summary>
        /// Fetches AdditionalInfo and ReceiverID for the given TranSimIDs. The join to Transactions
        /// means only ids present in both tables come back. An empty id list gives IN (), which
        /// fails, and the method returns null.
        /// </summary>
        public List<TransactionsAdditionalInfo> getTransactionsAdditionalInfo(string TransimID)
        {

            InsertLogs("getTransactionsAdditionalInfo", "TransimID : " + TransimID);
            List<TransactionsAdditionalInfo> TransactionsInfoList = new List<TransactionsAdditionalInfo>();
            SqlCommand cmd = null; ;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                cmd = new SqlCommand();

                string sql = "select T.TranSimID,T.AdditionalInfo,tr.ReceiverID from Transactions_AdditionalInfo As T join Transactions as tr on tr.TranSimID =t.TranSimID where T.TransimID in (" + ToSafeIdList(TransimID) + ");";
                connection = new SqlConnection(this.connection);
                InsertLogs("getTransactionsAdditionalInfo", "query : " + sql);
                cmd.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }

                connection.Open();
                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {
                    while (rs.Read())
                    {
                        TransactionsAdditionalInfo TransactionDetails = new TransactionsAdditionalInfo();
                        TransactionDetails.TranSimID = rs["TranSimID"] == DBNull.Value ? 0 : long.Parse(rs["TranSimID"].ToString());
                        TransactionDetails.AdditionalInfo = rs["AdditionalInfo"] == DBNull.Value ? "" : rs["AdditionalInfo"].ToString();
                        TransactionDetails.ReceiverID = rs["ReceiverID"] == DBNull.Value ? 0 : int.Parse(rs["ReceiverID"].ToString());

                        TransactionsInfoList.Add(TransactionDetails);
                    }
                }
                InsertLogs("getTransactionsAdditionalInfo", "TransactionsInfoList : " + serializeToJSON(TransactionsInfoList));
                connection.Close();
                return TransactionsInfoList;

            }
            catch (Exception ex)
            {
                InsertErrorLogs("Error Log", ex);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Picks the active clients of active Type 0 or 1 ambassadors that are due for evaluation:
        /// cycle 0 once at least one calendar day has passed since DateTreated, and cycles 1 and 2
        /// once at least Regular_CycleDuration days have passed. Clients in any other cycle are
        /// never picked. Each row also carries the client's mobile number and gender, and the
        /// ambassador's DateNotified as AmbassadorDateNotified.
        /// </summary>
        public List<Users_Ambassadors_Clients> GetRegularChildAmbassadorUsers(AmbassadorProgram_Config config)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            List<Users_Ambassadors_Clients> Modal = new List<Users_Ambassadors_Clients>();
            try
            {
                InsertLogs("GetRegularChildAmbassadorUsers", "Getting Ambassador Users Clients");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = null;

                // Example: with Regular_CycleDuration 30, a cycle-1 client treated 29 days ago
                // waits, while one treated 30 days ago is picked.
                sql = @"select UAC.*,masteruser.MobileNo,lite.gender,UA.DateNotified as AmbassadorDateNotified from Users_Ambassadors UA
                        join Users_Ambassadors_Clients UAC
                        on Ua.AmbassadorUserID = UAC.AmbassadorUserID
                        join user_master masteruser on masteruser.UserID=UAC.ClientUserID
                        join user_lite lite on lite.userid = masteruser.userid
                        where Ua.Type in (0,1)  and UAC.Status='Active' and Ua.Status='Active' and(
                        (UAC.cycle=0 and DATEDIFF(Day, format((convert(datetime,stuff(stuff(stuff(stuff(UAC.DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE())> = 1) or
                        (UAC.cycle in (1,2) and DATEDIFF(Day, format((convert(datetime,stuff(stuff(stuff(stuff(UAC.DateTreated,9,0,' '),12,0,':'),15,0,':'),18,0,':'))),'MM/dd/yyyy'),GETDATE())>=@CycleDuration));";

                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@DemoDuration", config.Regular_DemoDuration);
                cmd.Parameters.AddWithValue("@CycleDuration", config.Regular_CycleDuration);
                InsertLogs("GetRegularChildAmbassadorUsers", "GetAmbassador Child Users query: " + sql);

                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetRegularChildAmbassadorUsers", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        Users_Ambassadors_Clients modals = new Users_Ambassadors_Clients();
                        modals.ID = rs["ID"] == null ? 0 : Convert.ToDecimal(rs["ID"].ToString());
                        modals.AmbassadorUserID = rs["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(rs["AmbassadorUserID"].ToString());
                        modals.ClientUserID = rs["ClientUserID"] == null ? 0 : Convert.ToDecimal(rs["ClientUserID"].ToString());
                        modals.Status = rs["Status"] == null ? "" : rs["Status"].ToString();
                        modals.cycle = rs["cycle"] == null ? 0 : int.Parse(rs["cycle"].ToString());
                        modals.DateEnrolled = rs["DateEnrolled"] == null ? "" : rs["DateEnrolled"].ToString();
                        modals.DateNotified = rs["DateNotified"] == null ? "" : rs["DateNotified"].ToString();
                        modals.DateTreated = rs["DateTreated"] == null ? "" : rs["DateTreated"].ToString();
                        modals.Status = rs["Status"] == null ? "" : rs["Status"].ToString();
                        modals.MobileNo = rs["MobileNo"] == null ? "" : rs["MobileNo"].ToString();
                        // RegularAmbassadorChild compares gender only with FEMALE, so any other
                        // value, empty included, gives the male pronoun there.
                        modals.gender = rs["gender"] == null ? "Male" : rs["gender"].ToString();
                        modals.AmbassadorDateNotified = rs["AmbassadorDateNotified"] == null ? "" : rs["AmbassadorDateNotified"].ToString();
                        Modal.Add(modals);

                    }

                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetRegularChildAmbassadorUsers", "DBConnection Closed");
                }
                InsertLogs("GetRegularChildAmbassadorUsers", "ClientsList  : " + serializeToJSON(Modal));
                return Modal;
            }
            catch (Exception ex)
            {
                InsertLogs("GetRegularChildAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Same columns as GetRegularChildAmbassadorUsers, for clients with status Deleted under
        /// active Type 0 or 1 ambassadors, with no day condition.
        /// </summary>
        public List<Users_Ambassadors_Clients> GetRegularDeltedChildAmbassadorUsers(AmbassadorProgram_Config config)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            List<Users_Ambassadors_Clients> Modal = new List<Users_Ambassadors_Clients>();
            try
            {
                InsertLogs("GetRegularDeltedChildAmbassadorUsers", "Getting Deleted Ambassador Users Clients");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = null;

                sql = @"select UAC.*,masteruser.MobileNo,lite.gender,UA.DateNotified as AmbassadorDateNotified from Users_Ambassadors UA
                        join Users_Ambassadors_Clients UAC
                        on Ua.AmbassadorUserID = UAC.AmbassadorUserID
                        join user_master masteruser on masteruser.UserID=UAC.ClientUserID
                        join user_lite lite on lite.userid = masteruser.userid
                        where Ua.Type in (0,1)  and UAC.Status='Deleted' and Ua.Status='Active'";

                cmd.CommandText = sql;

                InsertLogs("GetRegularDeltedChildAmbassadorUsers", "GetAmbassador Deleted Child Users query: " + sql);

                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetRegularDeltedChildAmbassadorUsers", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        Users_Ambassadors_Clients modals = new Users_Ambassadors_Clients();
                        modals.ID = rs["ID"] == null ? 0 : Convert.ToDecimal(rs["ID"].ToString());
                        modals.AmbassadorUserID = rs["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(rs["AmbassadorUserID"].ToString());
                        modals.ClientUserID = rs["ClientUserID"] == null ? 0 : Convert.ToDecimal(rs["ClientUserID"].ToString());
                        modals.Status = rs["Status"] == null ? "" : rs["Status"].ToString();
                        modals.cycle = rs["cycle"] == null ? 0 : int.Parse(rs["cycle"].ToString());
                        modals.DateEnrolled = rs["DateEnrolled"] == null ? "" : rs["DateEnrolled"].ToString();
                        modals.DateNotified = rs["DateNotified"] == null ? "" : rs["DateNotified"].ToString();
                        modals.DateTreated = rs["DateTreated"] == null ? "" : rs["DateTreated"].ToString();
                        modals.Status = rs["Status"] == null ? "" : rs["Status"].ToString();
                        modals.MobileNo = rs["MobileNo"] == null ? "" : rs["MobileNo"].ToString();
                        modals.gender = rs["gender"] == null ? "Male" : rs["gender"].ToString();
                        modals.AmbassadorDateNotified = rs["AmbassadorDateNotified"] == null ? "" : rs["AmbassadorDateNotified"].ToString();
                        Modal.Add(modals);

                    }

                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetRegularDeltedChildAmbassadorUsers", "DBConnection Closed");
                }
                InsertLogs("GetRegularDeltedChildAmbassadorUsers", "ClientsList  : " + serializeToJSON(Modal));
                return Modal;
            }
            catch (Exception ex)
            {
                InsertLogs("GetRegularDeltedChildAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates each due client from GetRegularChildAmbassadorUsers and puts it in one of
        /// three groups. Passed clients get their ambassador rewarded and move to the next cycle;
        /// freed clients are set to Deleted; reminded clients trigger a reminder to their
        /// ambassador. Outcomes are collected first and written after the loop:
        /// UpdateAmbassadorClient, then UpdateFreedList, then Push and PushInbox. Any exception
        /// inside the loop ends the whole run in the catch, and nothing collected so far is
        /// written.
        /// </summary>
        public void RegularAmbassadorChild(AmbassadorProgram_Config config)
        {
            string freedUserIDlst = "";
            try
            {
                InsertLogs("RegularAmbassadorChild", "Get Regular AmbassadorUsers");
                List<DynamicText> Dynamictextlst = GetAmbassadorDynamicText();
                List<TemplateForm> listofreminders = new List<TemplateForm>();
                List<TemplateForm> listofremindersinbox = new List<TemplateForm>();
                clsEncryption ende = new clsEncryption();
                InsertLogs("RegularAmbassadorChild", "Get AmbassadorUsers Demo Cycle");

                string remindedUserIDs = "";
                // A null list (read error) fails at Count, and the run ends in the catch.
                List<Users_Ambassadors_Clients> UsersRegularlst = GetRegularChildAmbassadorUsers(config);
                List<Users_Ambassadors_Clients> PassedAmbassadors = new List<Users_Ambassadors_Clients>();
                if (UsersRegularlst.Count() != 0)
                {
                    foreach (Users_Ambassadors_Clients Client in UsersRegularlst)
                    {
                        string fillPersonalInfo = "";
                        // Only "FEMALE", in any case, gives "her"; everything else, empty
                        // included, gives "him".
                        string pronoun = Client.gender.ToUpper() == "FEMALE" ? "her" : "him";
                        // AmbassadorDateNotified must be 17-digit yyyyMMddHHmmssfff text; empty or
                        // other text throws and ends the run. daydifference counts whole 24-hour
                        // periods since then.
                        DateTime datenotifed = DateTime.ParseExact(Client.AmbassadorDateNotified, "yyyyMMddHHmmssfff", null);
                        int daydifference = (DateTime.Now - datenotifed).Days;
                        List<AmbassadorActionsByDay> CurrentAmbassadorChildslst;
                        // Days since this client's DateTreated, counted by calendar date in SQL.
                        // The same number is passed to the action procedure as its window.
                        long DiffrenceFromTreatment = GetDiffrenceFrom(Client.ClientUserID, "REGULAR");

                        // Days left in the demo. With Regular_DemoDuration 14 and 10 days since
                        // treatment it is 4, which fills {NumberofDays} in the reminders.
                        long numberofdays = config.Regular_DemoDuration - DiffrenceFromTreatment;
                        // A cycle-0 client past the demo length gets a final verdict, pass or
                        // freed, and never a reminder.
                        if (Client.cycle == 0 && DiffrenceFromTreatment > config.Regular_DemoDuration)
                        {
                            CurrentAmbassadorChildslst = GetAmbassadorChildActions(Client.ClientUserID, DiffrenceFromTreatment);
                            // Keeps only actions from the last DemoDuration days of the window.
                            // Example: DemoDuration 14 and 20 days since treatment keep Weekof 7
                            // to 20.
                            CurrentAmbassadorChildslst = CurrentAmbassadorChildslst.Where(o => o.Weekof <= DiffrenceFromTreatment
                                                                                            && o.Weekof > DiffrenceFromTreatment - config.Regular_DemoDuration).ToList();
                            // A TOPUPS action is required; without one the client is freed. With
                            // one, the number of distinct other descriptions must reach
                            // Regular_Actionsdemocycle. Example: a threshold of 2 with
                            // descriptions TOPUPS, X, X, Y gives 2 distinct (X, Y) and passes.
                            if (CurrentAmbassadorChildslst.Where(o => o.Description.ToUpper() == "TOPUPS").FirstOrDefault() != null)
                            {
                                List<string> ListofActionDescriptions = CurrentAmbassadorChildslst.Where(o => o.Description.ToUpper() != "TOPUPS").
                                                                        Select(o => o.Description).
                                                                        Distinct().
                                                                        ToList();
                                InsertLogs("RegularAmbassadorChild", "AmbassadorUsers Demo Cycle ClientID: " + Client.ClientUserID +
                                    ",Typelst: " + ListofActionDescriptions + ",Count: " + ListofActionDescriptions.Count() +
                                    ",cycle: " + Client.cycle);
                                if (ListofActionDescriptions.Count() >= config.Regular_Actionsdemocycle)
                                {
                                    InsertLogs("RegularAmbassadorChild", "AmbassadorUsers Demo Cycle ClientID: " + Client.ClientUserID + ",Demo Cycle Passed");

                                    PassedAmbassadors.Add(Client);

                                }
                                else
                                {
                                    InsertLogs("RegularAmbassadorChild", "AmbassadorUsers Demo Cycle Freed: " + Client.ClientUserID);
                                    // Freed ids collect as a comma string; the trailing comma is
                                    // removed after the loop, before UpdateFreedList runs.
                                    freedUserIDlst += Client.ClientUserID + ",";
                                }
                            }
                            else
                            {
                                InsertLogs("RegularAmbassadorChild", "AmbassadorUsers Demo Cycle Freed: " + Client.ClientUserID);
                                freedUserIDlst += Client.ClientUserID + ",";
                            }
                        }
                        else
                        {
                            // Still inside the demo, or in cycle 1 or 2: the full window from the
                            // procedure is used, without the demo filter above.
                            CurrentAmbassadorChildslst = GetAmbassadorChildActions(Client.ClientUserID, DiffrenceFromTreatment);
                            if (Client.cycle == 0)
                            {
                                // Inside the demo a client can pass early by the same TOPUPS and
                                // distinct-action test. Otherwise it is neither passed nor freed,
                                // and may only trigger a reminder.
                                if (CurrentAmbassadorChildslst.Where(o => o.Description.ToUpper() == "TOPUPS").FirstOrDefault() != null)
                                {

                                    List<string> ListofActionDescriptions = CurrentAmbassadorChildslst.Where(o => o.Description.ToUpper() != "TOPUPS").
                                                                            Select(o => o.Description).
                                                                            Distinct().
                                                                            ToList();

                                    InsertLogs("RegularAmbassadorChild", "AmbassadorUsers Demo Cycle ClientID: " + Client.ClientUserID +
                                      ",Typelst: " + ListofActionDescriptions + ",Count: " + ListofActionDescriptions.Count() +
                                      ",cycle: " + Client.cycle);
                                    if (ListofActionDescriptions.Count() >= config.Regular_Actionsdemocycle)
                                    {
                                        InsertLogs("RegularAmbassadorChild", "AmbassadorUsers Demo Cycle ClientID: " + Client.ClientUserID + ",Demo Cycle Passed");

                                        PassedAmbassadors.Add(Client);

                                    }
                                    else
                                    {


                                        // Reminders need at least 24 hours since the ambassador
                                        // was last notified, and go out only on the exact day
                                        // counts Regular_DayofFirstNotification or
                                        // Regular_DayofSecondNotification. If both are the same
                                        // number, only the first reminder is built. Example: with
                                        // 3 and 7, a client at day 5 produces nothing.
                                        if (daydifference >= 1)
                                        {
                                            if (DiffrenceFromTreatment == config.Regular_DayofFirstNotification)
                                            {
                                                // If the AmbassadorfisrtReminder template is absent,
                                                // FirstOrDefault returns null, .CurrentText throws,
                                                // and the run ends.
                                                fillPersonalInfo = Dynamictextlst.Where(o => o.Event == "send Push Notification"
                                                                                      && o.Form == "AmbassadorProgram"
                                                                                      && o.Functions == "AmbassadorfisrtReminder"
                                                                                      && o.IsLatin == 1).FirstOrDefault().CurrentText;

                                                // The client's stored mobile number is decrypted and
                                                // prefixed with "+" before it fills {MobileNo}.
                                                fillPersonalInfo = fillPersonalInfo.Replace("{NumberofDays}", numberofdays.ToString())
                                                                                   .Replace("{MobileNo}", "+" + ende.AesDecryptString(Client.MobileNo, "<mobile-aes-key>"));

                                                TemplateForm Modal = new TemplateForm();
                                                // The reminder goes to the ambassador, not the
                                                // client: UserId is the AmbassadorUserID.
                                                Modal.UserId = Client.AmbassadorUserID;
                                                Modal.Message = fillPersonalInfo;

                                                // The two config flags put the same TemplateForm
                                                // object into the push list, the inbox list, both,
                                                // or neither.
                                                if (config.Regular_FirstdemoNotification)
                                                {
                                                    listofreminders.Add(Modal);
                                                }
                                                if (config.Regular_FirstdemoInbox)
                                                {
                                                    listofremindersinbox.Add(Modal);
                                                }
                                                // An ambassador id is collected whenever a reminder
                                                // is built, even if both the push and inbox flags
                                                // are off. Such ids still get DateNotified updated
                                                // only if some push or inbox list is non-empty.
                                                remindedUserIDs += Client.AmbassadorUserID + ",";
                                            }
                                            else if (DiffrenceFromTreatment == config.Regular_DayofSecondNotification)
                                            {
                                                fillPersonalInfo = Dynamictextlst.Where(o => o.Event == "send Push Notification"
                                                                                      && o.Form == "AmbassadorProgram"
                                                                                      && o.Functions == "AmbassadorsecondReminder"
                                                                                      && o.IsLatin == 1).FirstOrDefault().CurrentText;
                                                // The second reminder also fills {Gender} with the
                                                // pronoun worked out at the top of the loop.
                                                fillPersonalInfo = fillPersonalInfo.Replace("{NumberofDays}", numberofdays.ToString())
                                                                                   .Replace("{MobileNo}",
                                                                                   "+" + ende.AesDecryptString(Client.MobileNo, "<mobile-aes-key>")).Replace("{Gender}", pronoun);

                                                TemplateForm Modal = new TemplateForm();
                                                Modal.UserId = Client.AmbassadorUserID;
                                                Modal.Message = fillPersonalInfo;

                                                if (config.Regular_SeconddemoNotification)
                                                {
                                                    listofreminders.Add(Modal);
                                                }
                                                if (config.Regular_SeconddemoInbox)
                                                {
                                                    listofremindersinbox.Add(Modal);
                                                }


                                                remindedUserIDs += Client.AmbassadorUserID + ",";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Same reminder rules for a cycle-0 client that has no TOPUPS
                                    // action yet.
                                    if (daydifference >= 1)
                                    {
                                        if (DiffrenceFromTreatment == config.Regular_DayofFirstNotification)
                                        {
                                            fillPersonalInfo = Dynamictextlst.Where(o => o.Event == "send Push Notification"
                                                                                  && o.Form == "AmbassadorProgram"
                                                                                  && o.Functions == "AmbassadorfisrtReminder"
                                                                                  && o.IsLatin == 1).FirstOrDefault().CurrentText;

                                            fillPersonalInfo = fillPersonalInfo.Replace("{NumberofDays}", numberofdays.ToString())
                                                                               .Replace("{MobileNo}", "+" + ende.AesDecryptString(Client.MobileNo, "<mobile-aes-key>"));

                                            TemplateForm Modal = new TemplateForm();
                                            Modal.UserId = Client.AmbassadorUserID;
                                            Modal.Message = fillPersonalInfo;

                                            if (config.Regular_FirstdemoNotification)
                                            {
                                                listofreminders.Add(Modal);
                                            }
                                            if (config.Regular_FirstdemoInbox)
                                            {
                                                listofremindersinbox.Add(Modal);
                                            }
                                            remindedUserIDs += Client.AmbassadorUserID + ",";
                                        }
                                        else if (DiffrenceFromTreatment == config.Regular_DayofSecondNotification)
                                        {
                                            fillPersonalInfo = Dynamictextlst.Where(o => o.Event == "send Push Notification"
                                                                                  && o.Form == "AmbassadorProgram"
                                                                                  && o.Functions == "AmbassadorsecondReminder"
                                                                                  && o.IsLatin == 1).FirstOrDefault().CurrentText;
                                            fillPersonalInfo = fillPersonalInfo.Replace("{NumberofDays}", numberofdays.ToString())
                                                                               .Replace("{MobileNo}", "+" + ende.AesDecryptString(Client.MobileNo, "<mobile-aes-key>")).Replace("{Gender}", pronoun);

                                            TemplateForm Modal = new TemplateForm();
                                            Modal.UserId = Client.AmbassadorUserID;
                                            Modal.Message = fillPersonalInfo;

                                            if (config.Regular_SeconddemoNotification)
                                            {
                                                listofreminders.Add(Modal);
                                            }
                                            if (config.Regular_SeconddemoInbox)
                                            {
                                                listofremindersinbox.Add(Modal);
                                            }


                                            remindedUserIDs += Client.AmbassadorUserID + ",";
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // For cycle 1 and 2 clients, the distinct-description threshold
                                // comes from the config field for that cycle.
                                int cycleactions = 0;
                                if (Client.cycle == 1)
                                {
                                    cycleactions = config.Regular_Actionsfisrtcycle;
                                }
                                else if (Client.cycle == 2)
                                {
                                    cycleactions = config.Regular_Actionssecondcycle;
                                }

                                // Unlike the demo test, TOPUPS counts here as one of the distinct
                                // descriptions.
                                List<string> ListofActionDescriptions = CurrentAmbassadorChildslst.Select(o => o.Description).
                                                                        Distinct().
                                                                        ToList();
                                int Greyfailed = 0;
                                // Splits the window into four buckets counted back from today: the
                                // latest 7 days, the 7 before that, the 7 before those, and
                                // everything older down to Weekof 1. Example: at 28 days, with
                                // actions at Weekof 25 and 10, buckets one and three have actions
                                // and buckets two and four are empty.
                                int firstWeek = CurrentAmbassadorChildslst.Where(o => o.Weekof > DiffrenceFromTreatment - 7 && o.Weekof <= DiffrenceFromTreatment).Select(m => m.Description).Distinct().ToList().Count();
                                int scndWeek = CurrentAmbassadorChildslst.Where(o => o.Weekof > DiffrenceFromTreatment - 14 && o.Weekof <= DiffrenceFromTreatment - 7).Select(m => m.Description).Distinct().ToList().Count();
                                int thirdWeek = CurrentAmbassadorChildslst.Where(o => o.Weekof > DiffrenceFromTreatment - 21 && o.Weekof <= DiffrenceFromTreatment - 14).Select(m => m.Description).Distinct().ToList().Count();
                                int fourthWeek = CurrentAmbassadorChildslst.Where(o => o.Weekof > 0 && o.Weekof <= DiffrenceFromTreatment - 21).Select(m => m.Description).Distinct().ToList().Count();
                                if (firstWeek == 0)
                                    Greyfailed = Greyfailed + 1;
                                if (scndWeek == 0)
                                    Greyfailed = Greyfailed + 1;
                                if (thirdWeek == 0)
                                    Greyfailed = Greyfailed + 1;
                                if (fourthWeek == 0)
                                    Greyfailed = Greyfailed + 1;

                                // Exactly three empty weeks frees the client. With four empty
                                // weeks the test falls through to the distinct count, which is
                                // then 0 and fails unless the threshold is 0, so the client is
                                // freed there. Example: buckets two and four empty gives 2 and
                                // goes to the count test.
                                if (Greyfailed == 3)
                                {
                                    freedUserIDlst += Client.ClientUserID + ",";
                                    InsertLogs("RegularAmbassadorChild", "AmbassadorUsers  Cycle ClientID: " + Client.ClientUserID + ", Cycle " + Client.cycle + " not Passed,firstW: " + firstWeek
                                        + ",SecondW: " + scndWeek + ",ThirdW: " + thirdWeek + ",fourthW: " + fourthWeek);
                                }
                                else
                                {
                                    InsertLogs("RegularAmbassadorChild", "AmbassadorUsers  Cycle ClientID: " + Client.ClientUserID +
                                                                 ",Typelst: " + ListofActionDescriptions + ",Count: " + ListofActionDescriptions.Count() +
                                                                 ",cycle: " + Client.cycle);
                                    if (ListofActionDescriptions.Count() >= cycleactions)
                                    {
                                        InsertLogs("RegularAmbassadorChild", "AmbassadorUsers  Cycle ClientID: " + Client.ClientUserID + ", Cycle " + Client.cycle + " Passed");

                                        PassedAmbassadors.Add(Client);

                                    }
                                    else
                                    {
                                        freedUserIDlst += Client.ClientUserID + ",";
                                    }
                                }

                            }
                        }

                    }
                    // Passed clients are written in one transaction. Its result is only logged,
                    // and a failure there does not stop the freed and reminder writes that follow.
                    if (PassedAmbassadors.Count() > 0)
                    {
                        bool boolUpdateAmbassadorClient = UpdateAmbassadorClient(PassedAmbassadors);
                        InsertLogs("RegularAmbassadorChild", "boolUpdateAmbassadorClient: " + boolUpdateAmbassadorClient);

                    }


                    if (freedUserIDlst != "" && freedUserIDlst != null)
                    {
                        if (freedUserIDlst[freedUserIDlst.Length - 1] == ',')
                            freedUserIDlst = freedUserIDlst.Remove(freedUserIDlst.Length - 1);
                        InsertLogs("RegularAmbassadorChild", "FreedUserIDlst: " + freedUserIDlst);
                        // "Regular" is upper-cased inside UpdateFreedList, so it selects the
                        // update on the client table.
                        bool boolUpdateDemoFreed = UpdateFreedList(freedUserIDlst, "Regular");
                        InsertLogs("RegularAmbassadorChild", "boolUpdateDemoFreed: " + boolUpdateDemoFreed);
                    }

                    if (remindedUserIDs != "" && remindedUserIDs != null)
                    {
                        // remindedUserIDs also holds ids whose reminders went to neither list;
                        // Push and UpdateAmbassadorUserList receive the whole string.
                        if (remindedUserIDs[remindedUserIDs.Length - 1] == ',')
                            remindedUserIDs = remindedUserIDs.Remove(remindedUserIDs.Length - 1);
                    }

                    // Push writes an inbox row for each reminder it sends. Reminders kept for the
                    // inbox alone are written through PushInbox, and their ambassadors stamped.
                    if (listofreminders.Count() > 0)
                    {
                        // Push to inbox for pre client cycle up
                        Push(listofreminders, remindedUserIDs, "CHILD");
                    }
                    // Except removes every reminder already in the push list, since the same
                    // object was added to both lists, so only inbox-only reminders are written
                    // directly. When PushInbox returns "1", the whole remindedUserIDs list gets
                    // DateNotified stamped, even where Push already stamped it.
                    List<TemplateForm> listofinboxonly = listofremindersinbox.Except(listofreminders).ToList();
                    if (listofinboxonly.Count() > 0 && PushInbox(listofinboxonly) == "1")
                    {
                        UpdateAmbassadorUserList(remindedUserIDs, "CHILD");
                    }





                }
            }
            catch (Exception ex)
            {
                InsertLogs("PushUserNotification", "ERROR Exception message : " + ex.Message);

            }
        }

        /// <summary>
        /// Rewards each passed client's ambassador and advances the client in one batch inside one
        /// transaction. For each client, one UPDATE sets its DateTreated to now and raises its
        /// cycle by one, and one INSERT adds a Pending payment for the cycle it just completed. The
        /// transaction commits only when the batch affects exactly twice as many rows as there are
        /// clients; any other count rolls it all back and returns false.
        /// </summary>
        public bool UpdateAmbassadorClient(List<Users_Ambassadors_Clients> PassedList)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlTransaction mySqlTran = null;
            try
            {
                // The config is reloaded here rather than taken from the caller, so amounts come
                // from the table as it is at write time.
                AmbassadorProgram_Config config = GetAmbassadorProgramConfig();

                InsertLogs("UpdateAmbassadorClient", "UpdateAmbassadorClient PassedList: " + serializeToJSON(PassedList));
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = "";
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                bool isRollingBack = false;
                // One timestamp is shared by every update and payment in this batch.
                string DateTreated = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                for (int i = 0; i < PassedList.Count; i++)
                {
                    decimal Amount = 0;
                    if (PassedList[i].cycle == 0)
                    {
                        // Amounts are cut down to two decimals, not rounded: 12.349 becomes 12.34.
                        // A cycle outside 0 to 2 pays 0.
                        Amount = Math.Floor(config.Regular_Amountdemocycle * 100) / 100;
                    }
                    else if (PassedList[i].cycle == 1)
                    {
                        Amount = Math.Floor(config.Regular_Amountfisrtcycle * 100) / 100;
                    }
                    else if (PassedList[i].cycle == 2)
                    {
                        Amount = Math.Floor(config.Regular_Amountsecondcycle * 100) / 100;
                    }
                    // Parameter names carry the loop index, so @Amount0, @Amount1 and so on stay
                    // distinct within the single batch.
                    string Type = "@Type" + i;
                    string KeyDateTreated = "@DateTreated" + i;
                    string Keycycle = "@cycle" + i;
                    string KeyClientUserID = "@ClientUserID" + i;
                    string KeyAmbUserID = "@UserID" + i;
                    string KeyAmount = "@Amount" + i;
                    string KeyDesc = "@Description" + i;
                    string KeyStatus = "@Status" + i;
                    string KeyDateCreated = "@DateCreated" + i;
                    string KeyPaymentcycle = "@KeyPaymentcycle" + i;
                    parameters.Add(Type, 0);
                    parameters.Add(KeyDateTreated, DateTreated);
                    // The client moves to cycle + 1, while the payment row records the cycle just
                    // completed in @KeyPaymentcycle.
                    parameters.Add(Keycycle, PassedList[i].cycle + 1);
                    parameters.Add(KeyClientUserID, PassedList[i].ClientUserID);
                    parameters.Add(KeyAmbUserID, PassedList[i].AmbassadorUserID);
                    parameters.Add(KeyAmount, Amount);
                    parameters.Add(KeyDesc, "Ambassador Reward");
                    parameters.Add(KeyStatus, "Pending");
                    parameters.Add(KeyDateCreated, DateTreated);
                    parameters.Add(KeyPaymentcycle, PassedList[i].cycle);


                    sql += " update Users_Ambassadors_Clients set DateTreated=" + KeyDateTreated +
                            ",cycle=" + Keycycle + " where ClientUserID=" + KeyClientUserID + "; ";

                    sql += @"insert into  users_Ambassadors_Payment(UserID,ClientUserID,Amount,Description,Status,DateCreated,cycle,Type) 
                               values (" + KeyAmbUserID + "," + KeyClientUserID + "," + KeyAmount + "," + KeyDesc + "," + KeyStatus + "," + KeyDateCreated
                                  + "," + KeyPaymentcycle + "," + Type + "); ";

                }
                connection = new SqlConnection(this.connection);
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                connection.Open();
                cmd = connection.CreateCommand();
                // SqlCommand refuses to run on a connection that has a pending local transaction
                // unless the transaction is assigned to it, which is done two lines below.
                mySqlTran = connection.BeginTransaction("UpdateAmbassadorClient");
                cmd.Connection = connection;
                cmd.Transaction = mySqlTran;
                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                foreach (KeyValuePair<string, object> k in parameters)
                {
                    cmd.Parameters.AddWithValue(k.Key, k.Value);
                }

                InsertLogs("UpdateAmbassadorClient", "parameters: " + serializeToJSON(parameters));
                InsertLogs("UpdateAmbassadorClient", "query: " + sql);
                int rowsAffected = cmd.ExecuteNonQuery();
                InsertLogs("UpdateAmbassadorClient", "rowsAffected: " + rowsAffected);
                // Example: three clients expect 6 rows. A client id matching two client rows makes
                // 7, and the whole batch rolls back.
                if (rowsAffected != (PassedList.Count() * 2))
                {
                    isRollingBack = true;
                }
                if (!isRollingBack)
                {
                    mySqlTran.Commit();
                    InsertLogs("UpdateAmbassadorClient", " UpdateAmbassadorClient Commited");
                    connection.Close();
                    return true;
                }
                else
                {
                    mySqlTran.Rollback();
                    InsertLogs("UpdateAmbassadorClient", " UpdateAmbassadorClient RolledBack");
                    connection.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                // An exception skips both Commit and Rollback. Closing the connection in finally
                // then ends the open transaction, and SQL Server rolls it back.
                InsertLogs("UpdateAmbassadorClient", "ERROR Exception message : " + ex.Message);
                return false;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Monthly decision for Regular ambassadors from GetRegularUserList. Ambassadors that meet
        /// all three thresholds are paid on a Monday once 28 days have passed since DateTreated;
        /// the rest get a message, and on a Monday after 28 days they are also set Inactive.
        /// Thresholds come from the config parameter, while the monthly amount comes from a fresh
        /// config read. Messages and the out list are written before the payment batch runs, so a
        /// rolled-back payment does not undo them.
        /// </summary>
        public bool RegularPushPayment(AmbassadorProgram_Config config)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlTransaction mySqlTran = null;

            try
            {
                AmbassadorProgram_Config config1 = GetAmbassadorProgramConfig();
                List<DynamicText> Dynamictextlst = GetAmbassadorDynamicText();
                InsertLogs("RegularPushPayment", "RegularPushPayment");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = "";
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                DateTime dt = DateTime.Now;
                bool isRollingBack = false;
                string DateTreated = dt.ToString("yyyyMMddHHmmssfff");
                // A null list from the reader fails at Count below, and the method returns false.
                List<RegularAmbassadorUser> listofusers = GetRegularUserList();
                InsertLogs("RegularAmbassadorUsers", "AmbassadorUserList: " + serializeToJSON(listofusers));
                int paidcount = 0;
                List<TemplateForm> Listofunderperfomed = new List<TemplateForm>();
                string listofUserIDs = "";
                string OutUserIDlst = "";
                int j = 0;
                if (listofusers.Count() != 0)
                {
                    foreach (RegularAmbassadorUser User in listofusers)
                    {
                        TemplateForm model = new TemplateForm();
                        decimal Amount = 0;
                        // A null action list (read error) makes the Where below throw, and the
                        // method returns false without paying anyone.
                        List<AmbassadorActionsByDay> Listofactions = GetRegularAmbassadorActions(User.AmbassadorUserID);
                        if (Listofactions.Where(o => o.Description.ToUpper() == "MERCHANTEXTERNAL").Count() > 0)
                        {
                            Listofactions = GetWallettoExternal(Listofactions);
                        }

                        // Genuine actions are distinct (AdditionalInfo, Description) pairs,
                        // counted after the branch rewrite. Example: two purchases at branch B1
                        // plus one bill payment count 2.
                        int GenuineCount = Listofactions.Select(m => new { m.AdditionalInfo, m.Description }).Distinct().Count();
                        InsertLogs("RegularAmbassadorUsers", "GenuineCount: " + GenuineCount);
                        int ChildCount = GetActiveChild(User.AmbassadorUserID);
                        InsertLogs("RegularAmbassadorUsers", "ChildCount: " + ChildCount);
                        int specific = User.Regular_SpecificActions;
                        InsertLogs("RegularAmbassadorUsers", "specific: " + specific);
                        // DayOfWeek runs from Sunday 0 to Saturday 6, with Monday 1.
                        int dayofweek = (int)dt.DayOfWeek;
                        InsertLogs("RegularAmbassadorUsers", "dayofweek: " + dayofweek);
                        int thrsGenuineCount = 0;
                        int thrsSpecific = 0;
                        int thrsChildCount = 0;
                        // Cycle 2 uses the _Second thresholds; every other cycle uses the first
                        // set.
                        if (User.cycle == 2)
                        {
                            thrsGenuineCount = config.Regular_Genuine_Second;
                            thrsSpecific = config.Regular_Specific_Second;
                            thrsChildCount = config.Regular_ChildCount_Second;
                        }
                        else
                        {
                            thrsGenuineCount = config.Regular_Genuine;
                            thrsSpecific = config.Regular_Specific;
                            thrsChildCount = config.Regular_ChildCount;
                        }
                        // All three thresholds must be met at once. Meeting two of them is handled
                        // the same as meeting none.
                        if (GenuineCount >= thrsGenuineCount
                            && User.Regular_SpecificActions >= thrsSpecific
                            && ChildCount >= thrsChildCount)
                        {
                            // The payout is also gated to Mondays and
                            // to at least 28 days since DateTreated. A qualifying user on any
                            // other day gets nothing and no message in this run.
                            if (User.Diffrence >= 28 && dayofweek == (int)DayOfWeek.Monday)
                            {
                                int Genuinelvl = 0;
                                int Spcific = 0;
                                int Child = 0;
                                int NoOfAmount = 0;
                                // Each level is the count divided by its threshold, rounded down.
                                // Example: 7 genuine with threshold 3 gives 2, 9 specific with
                                // threshold 3 gives 3, and 4 children with threshold 2 gives 2. A
                                // zero threshold makes the division throw, and the catch returns
                                // false with no payment written.
                                if (GenuineCount >= thrsGenuineCount)
                                {
                                    Genuinelvl = GenuineCount / thrsGenuineCount;
                                }
                                if (User.Regular_SpecificActions >= thrsSpecific)
                                {
                                    Spcific = User.Regular_SpecificActions / thrsSpecific;
                                }
                                if (ChildCount >= thrsChildCount)
                                {
                                    Child = ChildCount / thrsChildCount;
                                }

                                // Picks the smallest of the three levels. For example, levels 2,
                                // 3, 2 give 2, and levels 1, 1, 3 give 1.
                                if (Genuinelvl <= Spcific && Genuinelvl <= Child)
                                    NoOfAmount = Genuinelvl;
                                else if (Spcific <= Genuinelvl && Spcific <= Child)
                                    NoOfAmount = Spcific;
                                else
                                    NoOfAmount = Child;
                                // Example: a monthly amount of 50.255 at level 2 gives 100.51, cut
                                // rather than rounded.
                                Amount = Math.Floor(config1.Regular_MonthlyAmount * NoOfAmount * 100) / 100;
                                string KeyDateTreated = "@DateTreated" + j;
                                string Keycycle = "@cycle" + j;
                                string KeyClientUserID = "@ClientUserID" + j;
                                string Type = "@Type" + j;
                                string KeyAmbUserID = "@UserID" + j;
                                string KeyAmount = "@Amount" + j;
                                string KeyDesc = "@Description" + j;
                                string KeyStatus = "@Status" + j;
                                string KeyDateCreated = "@DateCreated" + j;
                                string KeyPaymentcycle = "@KeyPaymentcycle" + j;
                                string KeySpecificcycle = "@KeySpecificcycle" + j;
                                parameters.Add(Type, 0);
                                parameters.Add(KeyDateTreated, DateTreated);
                                parameters.Add(Keycycle, User.cycle + 1);
                                // Ambassador payments here carry ClientUserID 0, since no single
                                // client earned them.
                                parameters.Add(KeyClientUserID, 0);
                                parameters.Add(KeyAmbUserID, User.AmbassadorUserID);
                                parameters.Add(KeyAmount, Amount);
                                parameters.Add(KeyDesc, "Ambassador Reward");
                                parameters.Add(KeyStatus, "Pending");
                                parameters.Add(KeyDateCreated, DateTreated);
                                parameters.Add(KeyPaymentcycle, User.cycle);
                                parameters.Add(KeySpecificcycle, 0);

                                // The ambassador moves to the next cycle, its DateTreated resets
                                // to now and its specific-action count resets to 0, so the 24- and
                                // 28-day counts start again.
                                sql += " update Users_Ambassadors set DateTreated=" + KeyDateTreated +
                                        ",cycle=" + Keycycle + ",Regular_SpecificActions=" + KeySpecificcycle + " where AmbassadorUserID=" + KeyAmbUserID + "; ";

                                sql += @"insert into  users_Ambassadors_Payment(UserID,ClientUserID,Amount,Description,Status,DateCreated,cycle,Type) 
                                values (" + KeyAmbUserID + "," + KeyClientUserID + "," + KeyAmount + "," + KeyDesc + "," + KeyStatus + "," + KeyDateCreated
                                              + "," + KeyPaymentcycle + "," + Type + "); ";

                                // j numbers the parameters only for paid ambassadors, in step with
                                // paidcount, which sets the expected row count later.
                                j++;
                                paidcount++;
                            }
                        }
                        else
                        {
                            // On a Monday an ambassador that missed a threshold gets RegularFailed
                            // and goes on the out list once 28 days have passed; before that it
                            // gets RegularFailedFirstReminder. On other days it gets the daily
                            // reminder.
                            if (dt.DayOfWeek == DayOfWeek.Monday)
                            {
                                string fillPersonalInfo = "";
                                if (User.Diffrence >= 28)
                                {
                                    // Templates are picked by Functions alone; a missing one makes
                                    // .CurrentText throw, and the method returns false.
                                    fillPersonalInfo += Dynamictextlst.Where(o => o.Functions == "RegularFailed").FirstOrDefault().CurrentText;
                                    fillPersonalInfo = fillPersonalInfo.Replace("{fname}", User.Fname);


                                    model.UserId = User.AmbassadorUserID;
                                    model.Message = fillPersonalInfo;
                                    // Only this branch also adds the id to OutUserIDlst, so only
                                    // these ambassadors are set Inactive.
                                    Listofunderperfomed.Add(model);
                                    listofUserIDs += User.AmbassadorUserID + ",";

                                    OutUserIDlst += User.AmbassadorUserID + ",";


                                }
                                else
                                {
                                    fillPersonalInfo += Dynamictextlst.Where(o => o.Functions == "RegularFailedFirstReminder").FirstOrDefault().CurrentText;


                                    DateTime currDate = DateTime.Now;
                                    // On a Monday DayOfWeek is 1, so this adds 7 days and names
                                    // next week's Monday.
                                    DateTime nextMonday = currDate.AddDays(8 - (double)currDate.DayOfWeek);
                                    string MondayDate = nextMonday.ToString("dd") + ' ' + nextMonday.ToString("MMMM") + ' ' + nextMonday.ToString("yyyy");

                                    fillPersonalInfo = fillPersonalInfo.Replace("{Date}", MondayDate)
                                                                        .Replace("{fname}", User.Fname);
                                    model.UserId = User.AmbassadorUserID;
                                    model.Message = fillPersonalInfo;
                                    Listofunderperfomed.Add(model);
                                    listofUserIDs += User.AmbassadorUserID + ",";



                                }


                            }
                            else
                            {
                                string fillPersonalInfo = "";
                                fillPersonalInfo += Dynamictextlst.Where(o => o.Functions == "RegularFailedDailyReminder").FirstOrDefault().CurrentText;
                                DateTime currDate = DateTime.Now;
                                DateTime nextMonday = currDate;
                                // Next Monday from the other days: Sunday adds 1, Tuesday (2) adds
                                // 6 and Saturday (6) adds 2.
                                if (dt.DayOfWeek == DayOfWeek.Sunday)
                                {
                                    nextMonday = currDate.AddDays(1);
                                }
                                else
                                {
                                    nextMonday = currDate.AddDays(8 - (double)currDate.DayOfWeek);
                                }

                                // Two-digit day, the month name from the current culture and the
                                // four-digit year, separated by spaces.
                                string MondayDate = nextMonday.ToString("dd") + ' ' + nextMonday.ToString("MMMM") + ' ' + nextMonday.ToString("yyyy");

                                // The daily reminder shows the ambassador's current child, genuine
                                // and specific counts next to the date of the next Monday check.
                                fillPersonalInfo = fillPersonalInfo.Replace("{Date}", MondayDate)
                                                                    .Replace("{fname}", User.Fname)
                                                                    .Replace("{Child}", ChildCount.ToString())
                                                                    .Replace("{Genuine}", GenuineCount.ToString())
                                                                    .Replace("{Special}", specific.ToString());

                                model.UserId = User.AmbassadorUserID;
                                model.Message = fillPersonalInfo;
                                Listofunderperfomed.Add(model);


                                listofUserIDs += User.AmbassadorUserID + ",";


                            }
                        }

                    }
                }
                if (listofUserIDs != "" && listofUserIDs != null)
                {
                    // TrimEnd removes every trailing comma.
                    listofUserIDs = listofUserIDs.TrimEnd(',');
                }
                if (OutUserIDlst != "" && OutUserIDlst != null)
                {
                    OutUserIDlst = OutUserIDlst.TrimEnd(',');
                    // Out-listed ambassadors are set Inactive before any message or payment is
                    // written; the result of this call is not checked.
                    UpdateRegularoutList(OutUserIDlst);
                }
                InsertLogs("RegularAmbassadorUsers", "query: " + sql);
                InsertLogs("RegularAmbassadorUsers", "paidcount: " + paidcount);
                InsertLogs("RegularAmbassadorUsers", "listofUserIDs: " + listofUserIDs);
                InsertLogs("RegularAmbassadorUsers", "OutUserIDlst: " + OutUserIDlst);
                InsertLogs("RegularAmbassadorUsers", "TemplateFormnotlst: " + serializeToJSON(Listofunderperfomed));
                // Push stamps ReminderNotified for listofUserIDs, so these ambassadors drop out of
                // GetRegularUserList until the next calendar day.
                if (Listofunderperfomed.Count() > 0)
                {
                    // Push to inbox
                    Push(Listofunderperfomed, listofUserIDs, "REMINDER");
                }
                if (paidcount >= 1)
                {
                    // Payments reuse the batch-and-transaction pattern of UpdateAmbassadorClient,
                    // on a connection opened only when something is to be paid.
                    connection = new SqlConnection(this.connection);
                    if (connection != null)
                    {
                        if (connection.State == ConnectionState.Open)
                        {
                            connection.Close();
                        }
                    }
                    connection.Open();
                    cmd = connection.CreateCommand();
                    mySqlTran = connection.BeginTransaction("UpdateAmbassador");
                    cmd.Connection = connection;
                    cmd.Parameters.Clear();
                    foreach (KeyValuePair<string, object> k in parameters)
                    {
                        cmd.Parameters.AddWithValue(k.Key, k.Value);
                    }

                    cmd.Transaction = mySqlTran;
                    cmd.CommandText = sql;
                    InsertLogs("RegularPushPayment", "parameters: " + serializeToJSON(parameters));
                    InsertLogs("RegularPushPayment", "query: " + sql);
                    int rowsAffected = cmd.ExecuteNonQuery();
                    InsertLogs("RegularPushPayment", "rowsAffected: " + rowsAffected);
                    // Two rows per paid ambassador, one update and one insert; any other count
                    // rolls the batch back.
                    if (rowsAffected != (paidcount * 2))
                    {
                        isRollingBack = true;
                    }
                    if (!isRollingBack)
                    {
                        mySqlTran.Commit();
                        InsertLogs("RegularPushPayment", " UpdateAmbassadorCommited");
                        connection.Close();
                        return true;
                    }
                    else
                    {
                        mySqlTran.Rollback();
                        InsertLogs("RegularPushPayment", " UpdateAmbassador RolledBack");
                        connection.Close();
                        return false;
                    }
                }
                // A run with nothing to pay counts as success.
                return true;
            }
            catch (Exception ex)
            {
                InsertLogs("RegularPushPayment", "ERROR Exception message : " + ex.Message);
                return false;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Marks the listed users Deleted and sets their DateTreated to now. REGULAR, in any case,
        /// updates client rows by ClientUserID, and PROFESSIONALS updates ambassador rows by
        /// AmbassadorUserID. Returns true whenever the statement runs, even if no row matched. Any
        /// other Type leaves sql empty, execution throws, and the result is false.
        /// </summary>
        public bool UpdateFreedList(string UserIDList, string Type)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            try
            {

                InsertLogs("UpdateFreedList", "UpdateFreedList UserIDList: " + UserIDList);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string DateTreated = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                string sql = "";
                if (Type.ToUpper() == "REGULAR")
                {
                    sql = "update Users_Ambassadors_Clients set DateTreated=@DateTreated,Status=@Status where ClientUserID in (" + ToSafeIdList(UserIDList) + ")";
                }
                else if (Type.ToUpper() == "PROFESSIONALS")
                {
                    sql = "update Users_Ambassadors set DateTreated=@DateTreated,Status=@Status where AmbassadorUserID in (" + ToSafeIdList(UserIDList) + ")";
                }

                InsertLogs("UpdateFreedList", "query: " + sql);
                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@DateTreated", DateTreated);
                cmd.Parameters.AddWithValue("@Status", "Deleted");
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("UpdateFreedList", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                int rows_affected = cmd.ExecuteNonQuery();
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("UpdateFreedList", "DBConnection Closed");
                }

                InsertLogs("UpdateFreedList", "rowsAffected : " + rows_affected);

                return true;
            }
            catch (Exception ex)
            {
                InsertLogs("UpdateFreedList", "ERROR Exception message : " + ex.Message);
                return false;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Adds, as cycle-0 clients of this ambassador, users who accepted its invitations after it
        /// joined the program and are not yet anyone's client. Invitations are matched by mobile
        /// number on both sides, and only status activated counts. Errors are logged and swallowed,
        /// so one ambassador's failure does not stop GetAllRegularInvitationAmbassador's loop.
        /// </summary>
        public void CheckRegularAmbassadorInvitation(decimal UserID)
        {


            SqlCommand cmd = null;
            SqlCommand cmd1 = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            SqlTransaction mySqlTran = null;
            List<InvitaionAmbasador> ClientList = new List<InvitaionAmbasador>();
            try
            {
                InsertLogs("CheckRegularAmbassadorInvitation", "Checking RegularAmbassadorInvitation");

                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = null;
                // DateCreated and DateAdded are compared as text, and '000' is appended to
                // DateCreated before the comparison.
                sql = @"select (Select UserID from user_master where MobileNo = InvitationTo) As ChildID,(Select UserID from user_master where MobileNo = InvitationFrom) As AmbassadorUserID,DateEnrolled 
                        from Users_Incentive_Invitations 
                        where InvitationFrom in (Select MobileNo From user_master where userid=@UserID )
                        and  (Select UserID from user_master where MobileNo = InvitationTo) not in(select ClientUserID from Users_Ambassadors_Clients)
                        And Status='activated'  and ((DateCreated+'000') > (select DateAdded from Users_Ambassadors where AmbassadorUserID=@UserID ))";

                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                InsertLogs("CheckRegularAmbassadorInvitation", "CheckRegularAmbassadorInvitation query: " + sql);

                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("CheckRegularAmbassadorInvitation", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                rs = cmd.ExecuteReader();
                // Fallback enrolment stamp in the 17-digit form, taken once for the whole batch.
                string dateadded = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        InvitaionAmbasador Client = new InvitaionAmbasador();
                        Client.ChildID = rs["ChildID"] == null ? 0 : Convert.ToDecimal(rs["ChildID"].ToString());
                        Client.AmbassadorUserID = rs["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(rs["AmbassadorUserID"].ToString());
                        // DateEnrolled gets '000' appended and is then used as the new client's
                        // DateTreated, DateNotified and DateEnrolled, so the client's day counts
                        // start from enrolment rather than from this run.
                        Client.DateEnrolled = rs["DateEnrolled"] == null ? dateadded : rs["DateEnrolled"].ToString() + "000";
                        ClientList.Add(Client);

                    }

                }
                // The reader is closed and the connection reopened, so the insert batch can run on
                // it inside its own transaction.
                rs.Close();
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("CheckRegularAmbassadorInvitation", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                if (isTrace)
                {
                    InsertLogs("CheckRegularAmbassadorInvitation", "DBConnection Closed");
                }
                InsertLogs("CheckRegularAmbassadorInvitation", "ClientsList  : " + serializeToJSON(ClientList));
                string sql1 = "";
                if (ClientList.Count() > 0)
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    int k = 0;
                    foreach (InvitaionAmbasador Client in ClientList)
                    {
                        string KeyChildID = "@ChildID" + k;
                        string KeyAmbUserID = "@AmbassadorUserID" + k;
                        string KeyDateEnrolled = "@DateEnrolled" + k;
                        parameters.Add(KeyChildID, Client.ChildID);
                        parameters.Add(KeyAmbUserID, Client.AmbassadorUserID);
                        parameters.Add(KeyDateEnrolled, Client.DateEnrolled);

                        // Each child gets one IF NOT EXISTS ... BEGIN insert END block in a single
                        // batch, skipping a child that is already a client or is an ambassador. A
                        // child listed twice is inserted once, because the second block sees the
                        // first insert.
                        sql1 += " If Not Exists(SELECT * FROM Users_Ambassadors_Clients Where ClientUserID =" + KeyChildID + ") and Not Exists(SELECT * FROM Users_Ambassadors Where AmbassadoruserID =" + KeyChildID + ") Begin insert into Users_Ambassadors_Clients(AmbassadorUserID,ClientUserID,Status,DateTreated,DateNotified,DateEnrolled,BOUserID,cycle) "
                        + " values (" + KeyAmbUserID + "," + KeyChildID + ",'Active'," + KeyDateEnrolled + "," + KeyDateEnrolled + "," + KeyDateEnrolled + ",41,0) End ; ";

                        k++;
                    }

                    InsertLogs("CheckRegularAmbassadorInvitation", "Add Client  query: " + sql1);
                    cmd1 = connection.CreateCommand();
                    mySqlTran = connection.BeginTransaction("AddClient");
                    cmd1.Connection = connection;
                    cmd1.Transaction = mySqlTran;
                    cmd1.CommandText = sql1;
                    foreach (KeyValuePair<string, object> p in parameters)
                    {
                        cmd1.Parameters.AddWithValue(p.Key, p.Value);
                    }
                    // Execute the commands.
                    int val = cmd1.ExecuteNonQuery();
                    // The row count is only logged before the commit; skipped children simply add
                    // 0 to it.
                    mySqlTran.Commit();
                    InsertLogs("CheckRegularAmbassadorInvitation", "row affected " + val);
                }
                connection.Close();
                InsertLogs("CheckRegularAmbassadorInvitation", "End of function");

            }
            catch (Exception ex)
            {
                InsertLogs("CheckRegularAmbassadorInvitation", "ERROR Exception message : " + ex.Message);

            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Sets the listed ambassadors Inactive, resets Regular_SpecificActions to 0 and sets
        /// DateTreated to now. Returns true whenever the statement runs.
        /// </summary>
        public bool UpdateRegularoutList(string UserIDList)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            try
            {

                InsertLogs("UpdateRegularoutList", "UpdateRegularoutList UserIDList: " + UserIDList);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string DateTreated = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                string sql = "";

                sql = "update Users_Ambassadors set DateTreated=@DateTreated,Status=@Status,Regular_SpecificActions=@Specific where AmbassadorUserID in (" + ToSafeIdList(UserIDList) + ")";


                InsertLogs("UpdateRegularoutList", "query: " + sql);
                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@DateTreated", DateTreated);
                cmd.Parameters.AddWithValue("@Status", "Inactive");
                cmd.Parameters.AddWithValue("@Specific", 0);
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("UpdateRegularoutList", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                int rows_affected = cmd.ExecuteNonQuery();
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("UpdateRegularoutList", "DBConnection Closed");
                }

                InsertLogs("UpdateRegularoutList", "rowsAffected : " + rows_affected);

                return true;
            }
            catch (Exception ex)
            {
                InsertLogs("UpdateRegularoutList", "ERROR Exception message : " + ex.Message);
                return false;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Reads all active Type 0 ambassadors and closes that connection first, then runs
        /// CheckRegularAmbassadorInvitation for each in turn; each call opens its own connections.
        /// </summary>
        public void GetAllRegularInvitationAmbassador()
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            List<decimal> UsersAmbassadorlst = new List<decimal>();
            try
            {
                InsertLogs("GetAllAmbassadorUsers", "Getting AllAmbassadorUsers");
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = null;
                sql = "select AmbassadorUserID from Users_Ambassadors where Status='Active' and Type=0 ";
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }

                connection.Open();
                cmd.CommandText = sql;
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {
                    while (rs.Read())
                    {
                        decimal AmbassadorUserID = rs["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(rs["AmbassadorUserID"].ToString());

                        UsersAmbassadorlst.Add(AmbassadorUserID);
                    }
                }
                connection.Close();

                InsertLogs("GetAllAmbassadorUsers", "UsersAmbassadors : " + serializeToJSON(UsersAmbassadorlst));




                // Each call catches its own errors, so the loop goes on after one ambassador
                // fails.
                foreach (decimal User in UsersAmbassadorlst)
                {
                    CheckRegularAmbassadorInvitation(User);
                }
            }
            catch (Exception ex)
            {
                InsertLogs("GetAllAmbassadorUsers", "ERROR Exception message : " + ex.Message);
            }
            finally
            {

                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }

            }
        }

        /// <summary>
        /// For each active Type 2 ambassador, compares the number of distinct users in its
        /// qualifying actions with a target that grows with the time since DateTreated. Passing
        /// ambassadors are paid per distinct user and move up one cycle; failing ones are marked
        /// Deleted. A null list from either reader ends the run in the catch before anything is
        /// written.
        /// </summary>
        public void ProfessionalsAmbassadorUsers(AmbassadorProgram_Config config)
        {
            string MissedlistofUsers = "";
            try
            {
                InsertLogs("ProfessionalsAmbassadorUsers", "Getting Professionals AmbassadorUsers");
                List<int> Type = new List<int>();
                Type.Add(2);
                List<Users_Ambassadors> listofusers = GetAmbassadorUsers(Type);
                List<ProAmbassadors> Passedlst = new List<ProAmbassadors>();
                foreach (Users_Ambassadors User in listofusers)
                {
                    long DiffrenceFromTreatment = GetDiffrenceFrom(User.AmbassadorUserID, "PROFESSIONALS");
                    // Integer division: MinimumUsers 5 at 45 days gives 5 × 45 / 30 + 1 = 8, and
                    // at 0 days the target is 1.
                    long Minimumusers = User.Professional_MinimumUsers * DiffrenceFromTreatment / 30 + 1;
                    // The procedure receives the ambassador's Professional_MinimumAmount, and each
                    // distinct AdditionalInfo value is counted as one user.
                    List<AmbassadorActionsByDay> Listofactions = GetProfessionalAmbassadorActions(User.AmbassadorUserID, User.Professional_MinimumAmount);
                    int countunique = Listofactions.Select(o => o.AdditionalInfo).Distinct().Count();

                    if (countunique >= Minimumusers)
                    {
                        ProAmbassadors Model = new ProAmbassadors();
                        Model.AmbassadorUserID = User.AmbassadorUserID;
                        Model.cycle = User.cycle;
                        // Example: 8 distinct users at 2.50 per user pay 20.00, with no rounding
                        // step.
                        Model.Amount = countunique * config.Professional_AmountPerUser;
                        InsertLogs("ProfessionalsAmbassadorUsers", "Professionals Ambassador Passed Cycle "
                            + " UniqueUserCount : " + countunique + ",Countunique: " + Minimumusers);
                        Passedlst.Add(Model);

                    }
                    else
                    {
                        MissedlistofUsers += User.AmbassadorUserID + ",";

                        InsertLogs("ProfessionalsAmbassadorUsers", "Professionals Ambassador Missed List: " + MissedlistofUsers);
                    }

                }
                // The payment batch runs before the missed list, and each is written on its own; a
                // failed payment returns false without stopping the missed-list update.
                if (Passedlst.Count() > 0)
                {
                    bool boolUpdateAmbassadorClient = UpdateProfessionalAmbassador(Passedlst);
                    InsertLogs("ProfessionalsAmbassadorUsers", "boolUpdateAmbassadorClient: " + boolUpdateAmbassadorClient);
                }
                if (MissedlistofUsers != "" && MissedlistofUsers != null)
                {
                    if (MissedlistofUsers[MissedlistofUsers.Length - 1] == ',')
                        MissedlistofUsers = MissedlistofUsers.Remove(MissedlistofUsers.Length - 1);
                    InsertLogs("ProfessionalsAmbassadorUsers", "Missedlst: " + MissedlistofUsers);
                    bool boolUpdateMissedList = UpdateFreedList(MissedlistofUsers, "Professionals");
                    InsertLogs("ProfessionalsAmbassadorUsers", "boolUpdateMissedList: " + boolUpdateMissedList);
                }
            }
            catch (Exception ex)
            {
                InsertLogs("ProfessionalsAmbassadorUsers", "ERROR Exception message : " + ex.Message);

            }
        }

        /// <summary>
        /// Returns the active ambassadors of the given types. The list is built as text, so [0, 1]
        /// gives "(0,1)" and an empty list gives "()", which SQL Server rejects, making the method
        /// return null.
        /// </summary>
        public List<Users_Ambassadors> GetAmbassadorUsers(List<int> type)
        {

            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            List<Users_Ambassadors> Modal = new List<Users_Ambassadors>();
            try
            {
                InsertLogs("GetProfessionalsAmbassadorUsers", "Getting  Ambassador Users type: " + serializeToJSON(type));
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = null;
                String strtypelst = "(";
                foreach (int Type in type)
                {
                    strtypelst = strtypelst + Type + ",";
                }

                // remove last , 
                if (strtypelst != "" && strtypelst != null)
                {
                    if (strtypelst[strtypelst.Length - 1] == ',')
                        strtypelst = strtypelst.Remove(strtypelst.Length - 1);
                }
                strtypelst += ")";
                // Only the exact text "(0,1)" adds the not-reminded-today filter; [1, 0] does not.
                // ReminderNotified is 17-digit text and format(getdate(), 'yyyyMMdd') is today's
                // 8-digit prefix. A stamp from today starts with that prefix and, being longer,
                // compares greater, so it is left out; a stamp from an earlier day compares
                // smaller. A NULL ReminderNotified fails the comparison and is left out.
                if (strtypelst == "(0,1)")
                {
                    sql = @"select * from Users_Ambassadors UA
                            where UA.Type in " + strtypelst + @"  and UA.Status='Active' and ReminderNotified   < format(getdate(), 'yyyyMMdd')";
                }
                else
                {
                    sql = @"select * from Users_Ambassadors UA
                            where UA.Type in " + strtypelst + @"  and UA.Status='Active'";
                }
                cmd.CommandText = sql;

                InsertLogs("GetAmbassadorUsers", "Get  Ambassador Users query: " + sql);

                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetAmbassadorUsers", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        Users_Ambassadors modals = new Users_Ambassadors();
                        modals.ID = rs["ID"] == null ? 0 : Convert.ToDecimal(rs["ID"].ToString());
                        modals.AmbassadorUserID = rs["AmbassadorUserID"] == null ? 0 : Convert.ToDecimal(rs["AmbassadorUserID"].ToString());
                        modals.Status = rs["Status"] == null ? "" : rs["Status"].ToString();
                        modals.DateTreated = rs["DateTreated"] == null ? "" : rs["DateTreated"].ToString();
                        modals.DateNotified = rs["DateNotified"] == null ? "" : rs["DateNotified"].ToString();
                        modals.Status = rs["Status"] == null ? "" : rs["Status"].ToString();
                        modals.Professional_MinimumAmount = rs["Professional_MinimumAmount"] == null ? 0 : Convert.ToDecimal(rs["Professional_MinimumAmount"].ToString());
                        // Professional_MinimumUsers and Professional_MinimumAmount drive the
                        // target and the procedure filter in ProfessionalsAmbassadorUsers.
                        modals.Professional_MinimumUsers = rs["Professional_MinimumUsers"] == null ? 0 : Convert.ToInt32(rs["Professional_MinimumUsers"].ToString());
                        modals.Regular_SpecificActions = rs["Regular_SpecificActions"] == null ? 0 : Convert.ToInt32(rs["Regular_SpecificActions"].ToString());
                        modals.cycle = rs["cycle"] == null ? 0 : Convert.ToInt32(rs["cycle"].ToString());
                        Modal.Add(modals);

                    }

                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetsAmbassadorUsers", "DBConnection Closed");
                }
                InsertLogs("GetsAmbassadorUsers", "ClientsList  : " + serializeToJSON(Modal));
                return Modal;
            }
            catch (Exception ex)
            {
                InsertLogs("GetsAmbassadorUsers", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Counts the ambassador's active clients in cycle 1 whose DateTreated, compared as text,
        /// is on or after the ambassador's own DateTreated. Clients moved to cycle 1 before the
        /// ambassador's last reset are therefore left out. Returns 0 on error.
        /// </summary>
        public int GetActiveChild(decimal AmbassadorUserID)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("GetActiveChild", "AmbassadorUserID: " + AmbassadorUserID);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                int Model = 0;
                string sql = null;

                sql = @"select Count(*) as ChildCount from Users_Ambassadors_Clients 
                          where  AmbassadorUserID=@AmbassadorUserID  and Status='Active' and cycle=1 and "
                + " DateTreated>=(select DateTreated from Users_Ambassadors where  AmbassadorUserID=@AmbassadorUserID );";

                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@AmbassadorUserID", AmbassadorUserID);

                InsertLogs("GetActiveChild", "Get Active Child query: " + sql);

                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("GetActiveChild", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                rs = cmd.ExecuteReader();

                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        Model = rs["ChildCount"] == null ? 0 : Convert.ToInt32(rs["ChildCount"].ToString());

                    }

                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("GetActiveChild", "DBConnection Closed");
                }
                InsertLogs("GetActiveChild", "ChildCount  : " + Model);
                return Model;
            }
            catch (Exception ex)
            {
                InsertLogs("GetActiveChild", "ERROR Exception message : " + ex.Message);
                return 0;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs GetProfessionalsAmbassadorActionList for one ambassador, with the minimum amount
        /// and Details = 0. Unlike the child version, it keeps every row. Returns null on error,
        /// after logging the inner exception when there is one.
        /// </summary>
        public List<AmbassadorActionsByDay> GetProfessionalAmbassadorActions(decimal UserID, decimal MinimumAmount)
        {

            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("GetProfessionalAmbassadorActions", "UserID: " + UserID + ",MinimumAmount:" + MinimumAmount);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                cmd.CommandText = "GetProfessionalsAmbassadorActionList";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Amount ", MinimumAmount);
                cmd.Parameters.AddWithValue("@Details", 0);
                cmd.Connection = connection;
                cmd.CommandTimeout = 1000;
                connection.Open();
                List<AmbassadorActionsByDay> Listofactions = new List<AmbassadorActionsByDay>();
                rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    AmbassadorActionsByDay mod = new AmbassadorActionsByDay();
                    mod.AdditionalInfo = rs["AdditionalInfo"] == DBNull.Value ? "" : rs["AdditionalInfo"].ToString();
                    mod.UserID = rs["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rs["UserID"].ToString());
                    mod.Description = rs["Description"] == DBNull.Value ? "" : rs["Description"].ToString();
                    mod.Weekof = rs["Weekof"] == DBNull.Value ? 0 : int.Parse(rs["Weekof"].ToString());
                    Listofactions.Add(mod);
                }
                InsertLogs("GetProfessionalAmbassadorActions", "CurrentProActionslst: " + serializeToJSON(Listofactions));
                return Listofactions;

            }
            catch (Exception ex)
            {
                InsertErrorLogs("GetProfessionalAmbassadorActions", ex.InnerException ?? ex);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs GetRegularAmbassadorActionList with Numberofdays 0 and keeps every row.
        /// RegularPushPayment and RegularAmbassadorUsers count its distinct (AdditionalInfo,
        /// Description) pairs.
        /// </summary>
        public List<AmbassadorActionsByDay> GetRegularAmbassadorActions(decimal UserID)
        {

            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            try
            {
                InsertLogs("GetRegularAmbassadorActions", "UserID: " + UserID);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                cmd.CommandText = "GetRegularAmbassadorActionList";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Numberofdays", 0);
                cmd.Parameters.AddWithValue("@Details", 0);
                cmd.Connection = connection;
                cmd.CommandTimeout = 1000;
                connection.Open();
                List<AmbassadorActionsByDay> Listofactions = new List<AmbassadorActionsByDay>();
                rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    AmbassadorActionsByDay mod = new AmbassadorActionsByDay();
                    mod.AdditionalInfo = rs["AdditionalInfo"] == DBNull.Value ? "" : rs["AdditionalInfo"].ToString();
                    mod.UserID = rs["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rs["UserID"].ToString());
                    mod.Description = rs["Description"] == DBNull.Value ? "" : rs["Description"].ToString();
                    mod.Weekof = rs["Weekof"] == DBNull.Value ? 0 : int.Parse(rs["Weekof"].ToString());
                    Listofactions.Add(mod);
                }
                InsertLogs("GetRegularAmbassadorActions", "CurrentRegularActionslst: " + serializeToJSON(Listofactions));
                return Listofactions;

            }
            catch (Exception ex)
            {
                InsertErrorLogs("GetRegularAmbassadorActions", ex.InnerException ?? ex);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Same batch-and-transaction pattern as UpdateAmbassadorClient, for professional
        /// ambassadors. Each one's DateTreated resets to now and its cycle rises by one, and a
        /// Pending payment of its computed Amount is inserted with ClientUserID 0. Commits only
        /// when the affected rows equal twice the list size.
        /// </summary>
        public bool UpdateProfessionalAmbassador(List<ProAmbassadors> PassedList)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlTransaction mySqlTran = null;
            try
            {
                AmbassadorProgram_Config config = GetAmbassadorProgramConfig();
                InsertLogs("UpdateProfessionalAmbassador", "UpdateProfessionalAmbassador PassedList: " + serializeToJSON(PassedList));
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = "";
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                bool isRollingBack = false;
                string DateTreated = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                int i = 0;
                foreach (ProAmbassadors User in PassedList)
                {
                    string KeyDateTreated = "@DateTreated" + i;
                    string Keycycle = "@cycle" + i;
                    string KeyAmbUserID = "@AmbassadorUserID" + i;
                    string Type = "@Type" + i;
                    string KeyUserID = "@UserID" + i;
                    string KeyAmount = "@Amount" + i;
                    string KeyDesc = "@Description" + i;
                    string KeyStatus = "@Status" + i;
                    string KeyDateCreated = "@DateCreated" + i;
                    string KeyPaymentcycle = "@Paymentcycle" + i;
                    string KeyClientUserID = "@ClientUserID" + i;
                    parameters.Add(KeyClientUserID, 0);
                    parameters.Add(KeyDateTreated, DateTreated);
                    parameters.Add(Keycycle, User.cycle + 1);
                    parameters.Add(Type, 0);
                    parameters.Add(KeyAmbUserID, User.AmbassadorUserID);
                    // The same ambassador id is bound under two parameter names, one for the
                    // update and one for the payment row.
                    parameters.Add(KeyUserID, User.AmbassadorUserID);
                    parameters.Add(KeyAmount, User.Amount);
                    parameters.Add(KeyDesc, "Ambassador Reward");
                    parameters.Add(KeyStatus, "Pending");
                    parameters.Add(KeyDateCreated, DateTreated);
                    parameters.Add(KeyPaymentcycle, User.cycle);

                    sql += " update Users_Ambassadors set DateTreated=" + KeyDateTreated +
                            ",cycle=" + Keycycle + " where AmbassadorUserID=" + KeyAmbUserID + "; ";
                    sql += @"insert into  users_Ambassadors_Payment(UserID,ClientUserID,Amount,Description,Status,DateCreated,cycle,type) 
                               values (" + KeyUserID + "," + KeyClientUserID + "," + KeyAmount + "," + KeyDesc + "," + KeyStatus + "," + KeyDateCreated
                                  + "," + KeyPaymentcycle + "," + Type + "); ";

                    i++;
                }
                connection = new SqlConnection(this.connection);
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                connection.Open();
                cmd = connection.CreateCommand();
                mySqlTran = connection.BeginTransaction("UpdateProfessionalAmbassador");
                cmd.Connection = connection;
                cmd.Transaction = mySqlTran;
                cmd.CommandText = sql;
                cmd.Parameters.Clear();

                foreach (KeyValuePair<string, object> k in parameters)
                {
                    cmd.Parameters.AddWithValue(k.Key, k.Value);
                }

                InsertLogs("UpdateProfessionalAmbassador", "parameters: " + serializeToJSON(parameters));
                InsertLogs("UpdateProfessionalAmbassador", "query: " + sql);
                int rowsAffected = cmd.ExecuteNonQuery();
                InsertLogs("UpdateProfessionalAmbassador", "rowsAffected: " + rowsAffected);
                // Two rows per ambassador are expected; any other count rolls back both the cycle
                // updates and the payments.
                if (rowsAffected != (PassedList.Count() * 2))
                {
                    isRollingBack = true;
                }
                if (!isRollingBack)
                {
                    mySqlTran.Commit();
                    InsertLogs("UpdateProfessionalAmbassador", " UpdateProfessionalAmbassador Commited");
                    connection.Close();
                    return true;
                }
                else
                {
                    mySqlTran.Rollback();
                    InsertLogs("UpdateProfessionalAmbassador", " UpdateProfessionalAmbassador RolledBack");
                    connection.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                InsertLogs("UpdateProfessionalAmbassador", "ERROR Exception message : " + ex.Message);
                return false;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes one User_Inbox row per TemplateForm, all sharing one RefNo, then reads them back
        /// by that RefNo to get their ids and bodies, and sends a push for each to the device found
        /// for its user. Afterwards the ambassadors in listofInUserIDs are stamped by
        /// UpdateAmbassadorUserList with type. Returns "1" once the sends were attempted, and "-1"
        /// if anything before them failed.
        /// </summary>
        public string Push(List<TemplateForm> TemplateForm, string listofInUserIDs, string type)
        {
            try
            {
                // Push Service
                MP proservice = new MP();
                PushOld.MP proserviceold = new PushOld.MP();
                #region body Push
                
                // Flag 3 is stored on each inbox row and sent with each push.
                string notificationFlag = "3";
                SqlCommand myCommand = null;
                SqlConnection myConnection = new SqlConnection(connection);
                string dateCreated = DateTime.Now.ToString("yyyyMMddHHmm");
                // RefNo is the millisecond timestamp followed by five digits from
                // GenerateRandomNumbers. Every row of this call shares it, and getInbox uses it to
                // find just these rows.
                string refNo = DateTime.Now.ToString("yyyyMMddHHmmssfff") + GenerateRandomNumbers(5);
                proservice.Url = PushURL;
                proserviceold.Url = PushURLOld;
                InsertLogs("Push", "Push Flag: " + notificationFlag + ",TemplateForm: " + serializeToJSON(TemplateForm) 
                    + ",listofInUserIDs: " + listofInUserIDs);
                doNotification[] pushListone = new galnoVio.Push.doNotification[0];
                galnoVio.PushOld.doNotification[] pushListoneold = new galnoVio.PushOld.doNotification[0];
                // Users are loaded once for the whole id list. A TemplateForm whose UserId is not
                // in listofInUserIDs finds no user below, the lookup throws, and the method
                // returns "-1" with its inbox rows already written.
                List<User_Master> users = GetUsers(listofInUserIDs);

                List<List<TemplateForm>> listoftemplate = new List<List<TemplateForm>>();
                // Batches of 100 keep each INSERT command at 1,600 parameters (16 per row), under
                // SQL Server's limit of 2,100 per request. Example: 250 reminders run as batches
                // of 100, 100 and 50.
                for (int i = 0; i < TemplateForm.Count; i += 100)
                {
                    listoftemplate.Add(TemplateForm.GetRange(i, Math.Min(100, TemplateForm.Count - i)));
                }
                foreach (List<TemplateForm> LInbox in listoftemplate)
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    // Parameter names restart at 0 for each batch, because each batch runs as its
                    // own command.
                    int j = 0;
                    string sql = "";
                    foreach (TemplateForm TInbox in LInbox)
                    {


                        string KeyUserID = "@UserID" + j.ToString();
                        string KeySubject = "@Subject" + j.ToString();
                        string KeyBody = "@Body" + j.ToString();
                        string KeyIsDeleted = "@isDeleted" + j.ToString();
                        string Keyisread = "@isRead" + j.ToString();
                        string Keyisviewed = "@isViewed" + j.ToString();
                        string Keyisarchived = "@isArchived" + j.ToString();
                        string KeyisInbox = "@isInbox" + j.ToString();
                        string KeyisPayment = "@isPayment" + j.ToString();
                        string KeyisDebit = "@isDebit" + j.ToString();
                        string KeyisRequest = "@isRequest" + j.ToString();
                        string KeyisMerchant = "@isMerchant" + j.ToString();
                        string KeyFlag = "@Flag" + j.ToString();
                        string KeyGenerator = "@Generator" + j.ToString();
                        string KeyDateGenerated = "@DateGenerated" + j.ToString();
                        string KeyRefNo = "@RefNo" + j.ToString();
                        // Each row stores the user, the fixed subject, the message, cleared
                        // delete, read, view and archive flags, isInbox set, cleared payment,
                        // debit, request and merchant flags, the flag, the generator, a
                        // minute-resolution date and the shared RefNo.
                        parameters.Add(KeyUserID, TInbox.UserId);
                        parameters.Add(KeySubject, "Ambassador Program");
                        parameters.Add(KeyBody, TInbox.Message);
                        parameters.Add(KeyIsDeleted, false);
                        parameters.Add(Keyisread, false);
                        parameters.Add(Keyisviewed, false);
                        parameters.Add(Keyisarchived, false);
                        parameters.Add(KeyisInbox, true);
                        parameters.Add(KeyisPayment, false);
                        parameters.Add(KeyisDebit, false);
                        parameters.Add(KeyisRequest, false);
                        parameters.Add(KeyisMerchant, false);
                        parameters.Add(KeyFlag, notificationFlag);
                        parameters.Add(KeyGenerator, "AmbassadorProgram");
                        parameters.Add(KeyDateGenerated, dateCreated);
                        parameters.Add(KeyRefNo, refNo);

                        sql = sql + " insert into User_Inbox(Generator,UserID,Subject,Body,isDeleted,isRead,isViewed,isArchived,DateGenerated,RefNo,Flag,isInbox,isPayment,isDebit,isRequest,isMerchant) values(" + KeyGenerator
                                               + "," + KeyUserID + "," + KeySubject + "," + KeyBody + "," + KeyIsDeleted + "," + Keyisread + ","
                                               + Keyisviewed + "," + Keyisarchived + "," + KeyDateGenerated + "," + KeyRefNo
                                               + "," + KeyFlag + "," + KeyisInbox + "," + KeyisPayment + "," + KeyisDebit + "," + KeyisRequest + "," + KeyisMerchant + "); ";

                        j++;
                    }
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                    myConnection.Open();
                    myCommand = myConnection.CreateCommand();
                    myCommand.Parameters.Clear();
                    myCommand.Connection = myConnection;
                    myCommand.CommandText = sql;
                    foreach (KeyValuePair<string, object> k in parameters)
                    {
                        myCommand.Parameters.AddWithValue(k.Key, k.Value);
                    }
                    // Batches are not wrapped in a transaction. If a later batch fails, earlier
                    // rows stay, and the method returns "-1" before any push is sent.
                    int rowsAffected = myCommand.ExecuteNonQuery();
                    myConnection.Close();
                }

                // A null result (read error) makes the loop throw, and the method returns "-1".
                List<User_Inbox> Inboxes = getInbox(refNo);

                foreach (User_Inbox inb in Inboxes)
                {


                    User_Master inUser = users.Where(o => o.UserID == inb.UserID).FirstOrDefault();
                    string model = inUser.Model;
                    string token = inUser.Token;


                    // Versions compare part by part, so "10.0.0" goes to the new service and "3.9.1"
                    // to the old one; a version that does not parse goes to the old one.
                    if(!Version.TryParse(inUser.AppVersion, out Version appVersion) || appVersion < new Version(oldApp))
                    {
                        galnoVio.PushOld.doNotification myNotificationold = new galnoVio.PushOld.doNotification();

                        myNotificationold.Token = token;
                        myNotificationold.Message = inb.Body;
                        // The device type is ios when the model contains IPHONE or IPAD in any
                        // case, and android otherwise.
                        if (model.ToUpper().Contains("IPHONE") || model.ToUpper().Contains("IPAD"))
                        {
                            myNotificationold.Type = "ios";

                        }
                        else
                        {
                            myNotificationold.Type = "android";
                        }
                        myNotificationold.UserID = inb.UserID.ToString();
                        myNotificationold.Flag = notificationFlag;
                        // The arrays grow by one element per notification through Array.Resize.
                        Array.Resize(ref pushListoneold, pushListoneold.Length + 1);
                        pushListoneold[pushListoneold.Length - 1] = myNotificationold;
                    }
                    else
                    {
                        doNotification myNotificationNew = new doNotification();

                        myNotificationNew.Token = token;
                        // Only the new service receives the inbox row id.
                        myNotificationNew.InboxID = inb.ID.ToString();
                        myNotificationNew.Message = inb.Body;
                        if (model.ToUpper().Contains("IPHONE") || model.ToUpper().Contains("IPAD"))
                        {
                            myNotificationNew.Type = "ios";

                        }
                        else
                        {
                            myNotificationNew.Type = "android";
                        }
                        myNotificationNew.UserID = inb.UserID.ToString();
                        myNotificationNew.Flag = notificationFlag;
                        Array.Resize(ref pushListone, pushListone.Length + 1);
                        pushListone[pushListone.Length - 1] = myNotificationNew;
                    }

                    
                }
                #endregion

                try
                {
                    // Each send has its own try, so a failure of the old service does not stop the
                    // new one. Either failure is logged and does not change the "1" result.
                    if (pushListoneold.Count() > 0)
                    {
                        proserviceold.SendPushMsgMultiAsync("AmbassadorReminder", pushListoneold, 1);
                        // The thread then waits 20 seconds before the new service is called.
                        System.Threading.Thread.Sleep(20000);
                    }
                }
                catch (Exception ex)
                {
                    InsertErrorLogs("Error Log Push", ex);
                }
                try
                {
                    if (pushListone.Count() > 0)
                    {
                        proservice.SendPushMsgMultiAsync("AmbassadorReminder", pushListone, NotificationTypes.Others);
                    }
                }
                catch (Exception ex)
                {
                    InsertErrorLogs("Error Log Push", ex);
                }
                // The stamp runs even when both sends failed.
                UpdateAmbassadorUserList(listofInUserIDs, type);
                return "1";
            }
            catch (Exception ex)
            {
                InsertErrorLogs("Error Log Push", ex);
                return "-1";
            }
        }

        /// <summary>
        /// Reads the User_Inbox rows with the given RefNo (ID, UserID, Body, Subject). Returns an
        /// empty list when none match and null on error.
        /// </summary>
        public List<User_Inbox> getInbox(string RefNo)
        {
            SqlCommand cmd = null;
            SqlConnection connection = null;
            SqlDataReader rs = null;
            List<User_Inbox> lst_users = new List<User_Inbox>();
            try
            {
                InsertLogs("getInbox", "getInbox RefNo " + RefNo);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string sql = "select * from User_Inbox where RefNo = @RefNo";
                InsertLogs("getInbox", "query: " + sql);
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("getInbox", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@RefNo", RefNo);
                rs = cmd.ExecuteReader();
                if (rs.HasRows)
                {

                    while (rs.Read())
                    {
                        User_Inbox modal = new User_Inbox();
                        modal.ID = rs["ID"] == null ? 0 : Convert.ToDecimal(rs["ID"].ToString());
                        modal.UserID = rs["UserID"] == null ? 0 : Convert.ToInt32(rs["UserID"].ToString());
                        modal.Body = rs["Body"] == null ? "" : rs["Body"].ToString();
                        modal.Subject = rs["Subject"] == null ? "" : rs["Subject"].ToString();
                        lst_users.Add(modal);
                    }

                }
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("getInbox", "DBConnection Closed");
                }
                InsertLogs("getInbox", "Inboxes: " + serializeToJSON(lst_users));
                return lst_users;
            }
            catch (Exception ex)
            {
                InsertLogs("getInbox", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes one User_Inbox row per TemplateForm with generator AmbassadorProgramService,
        /// without RefNo or Flag, and sends no push. All rows go in one command with nine
        /// parameters each, so SQL Server's 2,100-parameter limit allows at most 233 reminders. A
        /// larger list throws and returns "-1".
        /// </summary>
        public string PushInbox(List<TemplateForm> TemplateForm)
        {
            try
            {

                SqlCommand myCommand = null;
                SqlConnection myConnection = new SqlConnection(connection);
                InsertLogs("PushInbox", "PushInbox ,TemplateForm: " + serializeToJSON(TemplateForm));
                InsertLogs("PushInbox", "PushInbox ,TemplateForm Count : " + TemplateForm.Count());
                // DateGenerated has minute resolution (yyyyMMddHHmm), as in Push.
                string dateCreated = DateTime.Now.ToString("yyyyMMddHHmm");
                string sql = "";
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                int i = 0;
                foreach (TemplateForm TInbox in TemplateForm)
                {


                    string KeyGenerator = "@Generator" + i.ToString();
                    string KeyUserID = "@UserID" + i.ToString();
                    string KeySubject = "@Subject" + i.ToString();
                    string KeyBody = "@Body" + i.ToString();
                    string KeyIsDeleted = "@isDeleted" + i.ToString();
                    string Keyisread = "@isRead" + i.ToString();
                    string Keyisviewed = "@isViewed" + i.ToString();
                    string Keyisarchived = "@isArchived" + i.ToString();
                    string KeyDateGenerated = "@DateGenerated" + i.ToString();

                    parameters.Add(KeyGenerator, "AmbassadorProgramService");
                    parameters.Add(KeyUserID, TInbox.UserId);
                    parameters.Add(KeySubject, "Ambassador Program");
                    parameters.Add(KeyBody, TInbox.Message);
                    parameters.Add(KeyIsDeleted, 0);
                    parameters.Add(Keyisread, 0);
                    parameters.Add(Keyisviewed, 0);
                    parameters.Add(Keyisarchived, 0);
                    parameters.Add(KeyDateGenerated, dateCreated);

                    sql = sql + " insert into User_Inbox(Generator,UserID,Subject,Body,isDeleted,isRead,isViewed,isArchived,DateGenerated) values(" + KeyGenerator
                                           + "," + KeyUserID + "," + KeySubject + "," + KeyBody + "," + KeyIsDeleted + "," + Keyisread + ","
                                           + Keyisviewed + "," + Keyisarchived + "," + KeyDateGenerated + "); ";
                    i++;
                }
                InsertLogs("PushInbox", "Query: " + sql);
                myConnection.Open();
                myCommand = myConnection.CreateCommand();
                myCommand.Parameters.Clear();
                myCommand.Connection = myConnection;
                myCommand.CommandText = sql;
                foreach (KeyValuePair<string, object> k in parameters)
                {
                    myCommand.Parameters.AddWithValue(k.Key, k.Value);
                }
                // No transaction is used; the row count is only logged, and "1" is returned once
                // the command runs.
                int rowsAffected = myCommand.ExecuteNonQuery();
                myConnection.Close();

                InsertLogs("PushInbox", "rowsAffected: " + rowsAffected);

                return "1";
            }
            catch (Exception ex)
            {
                InsertErrorLogs("Error Log PushInbox", ex);
                return "-1";
            }
        }

        /// <summary>
        /// Stamps the listed ambassadors with the current 17-digit time. Returns the input list on
        /// success, and null on error, including for an empty list.
        /// </summary>
        public string UpdateAmbassadorUserList(string UserIDList, string type)
        {


            SqlCommand cmd = null;
            SqlConnection connection = null;
            try
            {
                InsertLogs("UpdateAmbassadorUserList", "UpdateAmbassadorUserList UserIDList: " + UserIDList);
                connection = new SqlConnection(this.connection);
                cmd = new SqlCommand();
                string DateNotified = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                string sql = "";
                // Type REMINDER, in any case, sets ReminderNotified, which keeps ambassadors out
                // of GetAmbassadorUsers' "(0,1)" query and GetRegularUserList for the rest of the
                // day. Every other type, CHILD included, sets DateNotified, which
                // RegularAmbassadorChild reads as AmbassadorDateNotified for its 24-hour gap.
                if (type.ToUpper() == "REMINDER")
                {
                    sql = "update users_Ambassadors set ReminderNotified=@DateNotified where AmbassadorUserId in (" + ToSafeIdList(UserIDList) + ")";
                }
                else
                {
                    sql = "update users_Ambassadors set DateNotified=@DateNotified where AmbassadorUserId in (" + ToSafeIdList(UserIDList) + ")";
                }

                InsertLogs("UpdateAmbassadorUserList", "query: " + sql);
                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@DateNotified", DateNotified);
                cmd.Connection = connection;
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace)
                {
                    InsertLogs("UpdateAmbassadorUserList", "DBConnection Opened");
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                int rows_affected = cmd.ExecuteNonQuery();
                connection.Close();
                if (isTrace)
                {
                    InsertLogs("UpdateAmbassadorUserList", "DBConnection Closed");
                }

                InsertLogs("UpdateAmbassadorUserList", "rowsAffected : " + rows_affected);

                return UserIDList;
            }
            catch (Exception ex)
            {
                InsertLogs("UpdateAmbassadorUserList", "ERROR Exception message : " + ex.Message);
                return null;
            }
            finally
            {

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sends every active Type 0 or 1 ambassador not reminded today a progress message. The
        /// message is the RegularDailyReminder template with its three counts, followed by one
        /// status template chosen by comparing those counts with the cycle's thresholds. All
        /// messages go out in one Push with type REMINDER, which stamps ReminderNotified so a
        /// second run on the same day skips these ambassadors.
        /// </summary>
        public void RegularAmbassadorUsers(AmbassadorProgram_Config config)
        {
            try
            {
                InsertLogs("RegularAmbassadorUsers", "Get Regular AmbassadorUsers");
                List<DynamicText> Dynamictextlst = GetAmbassadorDynamicText();
                List<TemplateForm> listofreminders = new List<TemplateForm>();

                string listofUserIDs = "";
                List<int> Type = new List<int>();
                Type.Add(0);
                Type.Add(1);
                // GetAmbassadorUsers applies the not-reminded-today filter only for this exact [0,
                // 1] list; a null result fails at Count and ends the run.
                List<Users_Ambassadors> listofusers = GetAmbassadorUsers(Type);
                InsertLogs("RegularAmbassadorUsers", "AmbassadorUserList: " + serializeToJSON(listofusers));
                if (listofusers.Count() != 0)
                {
                    foreach (Users_Ambassadors User in listofusers)
                    {
                        TemplateForm model = new TemplateForm();

                       
                        int thrsGenuineCount = 0;
                        int thrsSpecific = 0;
                        int thrsChildCount = 0;
                        if (User.cycle == 2)
                        {
                            thrsGenuineCount = config.Regular_Genuine_Second;
                            thrsSpecific = config.Regular_Specific_Second;
                            thrsChildCount = config.Regular_ChildCount_Second;
                        }
                        else
                        {
                            thrsGenuineCount = config.Regular_Genuine;
                            thrsSpecific = config.Regular_Specific;
                            thrsChildCount = config.Regular_ChildCount;
                        }
                        List<AmbassadorActionsByDay> Listofactions = GetRegularAmbassadorActions(User.AmbassadorUserID);
                        if (Listofactions.Where(o => o.Description.ToUpper() == "MERCHANTEXTERNAL").Count() > 0)
                        {
                            Listofactions = GetWallettoExternal(Listofactions);
                        }

                        // Genuine actions are distinct (AdditionalInfo, Description) pairs after
                        // the branch rewrite, as in RegularPushPayment.
                        int GenuineCount = Listofactions.Select(m => new { m.AdditionalInfo, m.Description }).Distinct().Count();
                        int ChildCount = GetActiveChild(User.AmbassadorUserID);
                        InsertLogs("RegularAmbassadorUsers", "AmbassadorUserID: " + User.AmbassadorUserID +
                                                              ",GenuineCount: " + GenuineCount +
                                                              ",ChildCount: " + ChildCount +
                                                              ",Regular_SpecificActions: " + User.Regular_SpecificActions);
                        string fillPersonalInfo = "";
                        fillPersonalInfo += Dynamictextlst.Where(o => o.Functions == "RegularDailyReminder").FirstOrDefault().CurrentText;
                        fillPersonalInfo = fillPersonalInfo.Replace("{GenuineCount}", GenuineCount.ToString())
                                                           .Replace("{ChildCount}", ChildCount.ToString())
                                                           .Replace("{SpecificActions}", User.Regular_SpecificActions.ToString());
                        // All three counts at zero selects the OnTarget text. This check comes
                        // before the all-below test, which would otherwise also match whenever the
                        // thresholds are positive.
                        if (GenuineCount == 0 && User.Regular_SpecificActions == 0 && ChildCount == 0)
                        {
                            fillPersonalInfo += Dynamictextlst.Where(o => o.Functions == "OnTarget").FirstOrDefault().CurrentText;
                            DateTime date = DateTime.Now;
                            date = date.AddMonths(1);
                            string Month = date.ToString("MMMM");
                            // {Amount} shows the monthly amount converted to a whole number, and
                            // {Date} shows next month's name followed by " 1st".
                            fillPersonalInfo = fillPersonalInfo
                                                .Replace("{Amount}", Convert.ToInt64(config.Regular_MonthlyAmount).ToString())
                                                .Replace("{Date}", Month + " 1st");
                        }
                        else if (GenuineCount < thrsGenuineCount && User.Regular_SpecificActions < thrsSpecific && ChildCount < thrsChildCount)
                        {

                            // Reached when every count is below its threshold but not all are
                            // zero.
                            fillPersonalInfo += Dynamictextlst.Where(o => o.Functions == "MissTarget").FirstOrDefault().CurrentText;
                            DateTime date = DateTime.Now;
                            date = date.AddMonths(1);
                            string Month = date.ToString("MMMM");
                            fillPersonalInfo = fillPersonalInfo
                                                .Replace("{Amount}", Convert.ToInt64(config.Regular_MonthlyAmount).ToString())
                                                .Replace("{Date}", Month + " 1st");

                        }
                        else
                        {
                            // on track
                            int Genuinelvl = 0;
                            int Spcific = 0;
                            int Child = 0;
                            int rem_Genuine = 0;
                            int rem_Specfic = 0;
                            int rem_Child = 0;
                            int BestCount = 0;
                            // On-track branch: at least one count reaches its threshold. Levels
                            // here are rounded up: 7 genuine with threshold 3 gives 2 remainder 1,
                            // so level 3. A count below its threshold stays at level 0, and a zero
                            // threshold makes the division throw, ending the run with no messages
                            // sent.
                            if (GenuineCount >= thrsGenuineCount)
                            {
                                Genuinelvl = GenuineCount / thrsGenuineCount;
                                rem_Genuine = GenuineCount % thrsGenuineCount;
                                if (rem_Genuine > 0) { Genuinelvl++; }
                            }
                            if (User.Regular_SpecificActions >= thrsSpecific)
                            {
                                Spcific = User.Regular_SpecificActions / thrsSpecific;
                                rem_Specfic = User.Regular_SpecificActions % thrsSpecific;
                                if (rem_Specfic > 0) { Spcific++; }
                            }
                            if (ChildCount >= thrsChildCount)
                            {
                                Child = ChildCount / thrsChildCount;
                                rem_Child = ChildCount % thrsChildCount;
                                if (rem_Child > 0) { Child++; }
                            }
                            // Takes the largest level. For example, levels 2, 2, 1 give 2.
                            if (Genuinelvl >= Spcific && Genuinelvl >= Child)
                                BestCount = Genuinelvl;
                            else if (Spcific >= Genuinelvl && Spcific >= Child)
                                BestCount = Spcific;
                            else
                                BestCount = Child;
                            // OnTrackProgram is chosen when some count sits exactly on its
                            // threshold and no count reaches a second level; every other case here
                            // gets PassTarget. Example: thresholds 3, 5 and 2 with counts 3, 1 and
                            // 0 give levels 1, 0 and 0 and OnTrackProgram; counts 4, 1 and 0 give
                            // level 2 and PassTarget.
                            if ((GenuineCount == thrsGenuineCount
                            || User.Regular_SpecificActions == thrsSpecific
                            || ChildCount == thrsChildCount) && BestCount == 1)
                            {
                                fillPersonalInfo += Dynamictextlst.Where(o => o.Functions == "OnTrackProgram").FirstOrDefault().CurrentText;
                            }
                            else
                            {
                                fillPersonalInfo += Dynamictextlst.Where(o => o.Functions == "PassTarget").FirstOrDefault().CurrentText;
                            }

                            DateTime date = DateTime.Now;
                            date = date.AddMonths(1);
                            string Month = date.ToString("MMMM");
                            // The amount shown is the monthly amount rounded to a whole number,
                            // times the best level. For example, 12.7 × 2 gives 13 × 2 = 26.
                            // Convert.ToInt64 rounds to the nearest whole number, with halves
                            // going to even.
                            fillPersonalInfo = fillPersonalInfo
                                                .Replace("{Amount}", (Convert.ToInt64(config.Regular_MonthlyAmount) * BestCount).ToString())
                                                .Replace("{Date}", Month + " 1st");

                            

                        }
                        model.UserId = User.AmbassadorUserID;
                        model.Message = fillPersonalInfo;
                        listofreminders.Add(model);
                        // Every ambassador in the list gets exactly one message, so the id list
                        // and the reminder list stay the same length.
                        listofUserIDs += User.AmbassadorUserID + ",";
                    }
                }
                // remove last , 
                if (listofUserIDs != "" && listofUserIDs != null)
                {
                    if (listofUserIDs[listofUserIDs.Length - 1] == ',')
                        listofUserIDs = listofUserIDs.Remove(listofUserIDs.Length - 1);
                }
                InsertLogs("RegularAmbassadorUsers", "TemplateFormnotlst: " + serializeToJSON(listofreminders));
                // A missing template anywhere above has already ended the run in the catch, so
                // this push only happens when every message was built.
                if (listofreminders.Count() > 0)
                {
                    // Push to inbox
                    Push(listofreminders, listofUserIDs, "REMINDER");

                }

            }
            catch (Exception ex)
            {
                InsertLogs("RegularAmbassadorUsers", "ERROR Exception message : " + ex.Message);

            }
        }

        /// <summary>
        /// For each client with status Deleted, passes its id and the days since DateEnrolled to
        /// GetAmbassadorChildActions, which logs the actions it gets back. A null client list fails
        /// at Count and ends the run in the catch.
        /// </summary>
        public void DeletedRegularAmbassadorChild(AmbassadorProgram_Config config)
        {
            try
            {
                InsertLogs("DeletedRegularAmbassadorChild", "Get Regular AmbassadorUsers");
                List<DynamicText> Dynamictextlst = GetAmbassadorDynamicText();
                InsertLogs("DeletedRegularAmbassadorChild", "Get AmbassadorUsers Demo Cycle");

                


                List<Users_Ambassadors_Clients> UsersRegularlst = GetRegularDeltedChildAmbassadorUsers(config);
                if (UsersRegularlst.Count() != 0)
                {
                    foreach (Users_Ambassadors_Clients Client in UsersRegularlst)
                    {


                        // DELETED reads DateEnrolled regardless of the client's status, so the
                        // window covers the whole time since enrolment.
                        long DiffrenceFromTreatment = GetDiffrenceFrom(Client.ClientUserID, "DELETED");
                        GetAmbassadorChildActions(Client.ClientUserID, DiffrenceFromTreatment);
                    }
                }
            }
            catch (Exception ex)
            {
                InsertLogs("DeletedRegularAmbassadorChild", "ERROR Exception message : " + ex.Message);

            }
        }
    }
    #endregion
}
