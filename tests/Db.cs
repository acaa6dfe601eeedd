/*
 * Gives the tests a small database toolkit over the main and log catalogs, whose connection
 * strings are decrypted from App.config. Exec runs a statement on the main catalog, Rows reads
 * every row of a query into object arrays, and Scalar takes the first cell. Reset puts the
 * program's tables back to a known state, and the User, Ambassador, Client and Transaction
 * builders insert rows dated with Stamp. Each call opens and closes its own connection, and the
 * assembly attribute runs tests one at a time because they share one database.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace galnoVio.Tests
{
    // Arranges rows and reads results back through parameterised SQL (@p0, @p1, ...).
    static class Db
    {
        /// <summary>
        /// Field initialisers run before the static constructor body, so both strings are read from
        /// App.config before the push proxy below is created.
        /// </summary>
        public static readonly string Main = Decrypt("DataContext");
        public static readonly string Logs = Decrypt("LogsConnection");
        /// <summary>
        /// User uses this as its default MobileNo, so tests can compare a stored number with it
        /// directly.
        /// </summary>
        public const string Mobile = "SceeUL9RIr1nhWeXnaul8g=="; // "96170123456" encrypted with the mobile key

        static Db()
        {
            // Under Mono, the first push proxy made in a test AppDomain swaps ConfigurationManager for a web
            // configuration system that no longer reads the test's App.config; put the original one back.
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // The field is read before the proxy exists and written back after Dispose, so later
            // ConfigurationManager reads in this AppDomain use the original system again.
            object original = system.GetValue(null);
            new galnoVio.Push.MP().Dispose();
            system.SetValue(null, original);
        }

        /// <summary>
        /// A name missing from App.config gives a null entry, and reading ConnectionString from it
        /// throws.
        /// </summary>
        static string Decrypt(string name)
        {
            return new clsEncryption().AesDecryptString(ConfigurationManager.ConnectionStrings[name].ConnectionString, "<connection-aes-key>");
        }

        static SqlCommand Command(SqlConnection connection, string sql, object[] args)
        {
            SqlCommand cmd = new SqlCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            }
            return cmd;
        }

        public static void Exec(string sql, params object[] args)
        {
            using (SqlConnection connection = new SqlConnection(Main))
            {
                connection.Open();
                Command(connection, sql, args).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// catalog is a full connection string, Main or Logs. GetValues keeps database NULLs as
        /// DBNull.Value.
        /// </summary>
        public static List<object[]> Rows(string catalog, string sql, params object[] args)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection connection = new SqlConnection(catalog))
            {
                connection.Open();
                using (SqlDataReader rs = Command(connection, sql, args).ExecuteReader())
                {
                    while (rs.Read())
                    {
                        object[] row = new object[rs.FieldCount];
                        rs.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// No rows gives null, but a NULL in the first cell gives DBNull.Value.
        /// </summary>
        public static object Scalar(string sql, params object[] args)
        {
            List<object[]> rows = Rows(Main, sql, args);
            return rows.Count == 0 ? null : rows[0][0];
        }

        /// <summary>
        /// Stamp(0) starts with today's yyyyMMdd, which the tests' StartsWith(today) checks compare
        /// against.
        /// </summary>
        public static string Stamp(int daysAgo)
        {
            return DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMddHHmmssfff");
        }

        public static void Reset()
        {
            foreach (string table in new[] { "Users_Ambassadors", "Users_Ambassadors_Clients", "users_Ambassadors_Payment", "User_master", "user_lite",
                "Wallets", "Transactions", "Transactions_AdditionalInfo", "Merchant_Customizations", "Users_Incentive_Invitations", "User_Inbox", "Modules_Notifications" })
            {
                // Table names are concatenated because SQL parameters cannot stand for
                // identifiers.
                Exec("delete from " + table);
            }
            Exec("delete from AmbassadorProgram_SrvDetails where srv_name <> 'AmbassadorProgramService1'");
            // Empty dates never start with today, so the tests' today checks pass only after the
            // code under test writes them.
            Exec("update AmbassadorProgram_SrvDetails set srv_status = 'ON', priority = 1, srv_dateProcessed = ''");
            Exec("update AmbassadorProgram_Config set Regular_MonthlyAmount = 50, Regular_DailyReminderNotificationHour = 9, ReminderDatetreated = '', Regular_FirstdemoNotification = 1");
        }

        public static void User(decimal id, string appVersion = "4.1.0", string model = "iPhone 12", string mobile = Mobile)
        {
            Exec("insert into User_master(UserID, MobileNo, Fname, Lname, AppVersion, Model, Token) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                id, mobile, "F" + id, "L" + id, appVersion, model, "token" + id);
            Exec("insert into user_lite(userid, gender) values (@p0, 'Female')", id);
            Exec("insert into Wallets(UserID, Number) values (@p0, @p1)", id, "W" + id);
        }

        /// <summary>
        /// DateNotified and ReminderNotified are two days old, so they start with today only once
        /// the code under test stamps them.
        /// </summary>
        public static void Ambassador(decimal id, int type, int daysTreated, int cycle = 0, int specific = 0)
        {
            User(id);
            Exec("insert into Users_Ambassadors(AmbassadorUserID, Type, Status, DateAdded, DateTreated, DateNotified, ReminderNotified, Regular_SpecificActions, cycle) "
                + "values (@p0, @p1, 'Active', @p2, @p2, @p3, @p3, @p4, @p5)", id, type, Stamp(daysTreated), Stamp(2), specific, cycle);
        }

        public static void Client(decimal ambassador, decimal client, int cycle, int daysTreated, string status = "Active")
        {
            User(client);
            Exec("insert into Users_Ambassadors_Clients(AmbassadorUserID, ClientUserID, Status, DateTreated, DateNotified, DateEnrolled, cycle) values (@p0, @p1, @p2, @p3, @p3, @p3, @p4)",
                ambassador, client, status, Stamp(daysTreated), cycle);
        }

        public static void Transaction(long id, decimal user, string type, int daysAgo, int receiver = 0, decimal amount = 0)
        {
            Exec("insert into Transactions(TranSimID, UserID, ReceiverID, TransactionType, Amount, DateCreated) values (@p0, @p1, @p2, @p3, @p4, @p5)",
                id, user, receiver, type, amount, Stamp(daysAgo));
        }
    }
}
