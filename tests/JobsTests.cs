/*
 * xUnit tests that drive the ambassador program's Functions methods against a real database: each
 * test arranges rows with Db, calls one or two methods, and reads the effect back with SQL. xUnit
 * builds a new instance for every test, so the constructor's Db.Reset gives each test the same
 * starting rows and a fresh Functions. One test starts the built executable under mono and polls
 * the database until its daily reminder stamps today. The push test polls a log file in the folder
 * named by STUBS_DATA. The payout tests expect different results on Mondays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using galnoVio.Models;
using Xunit;

namespace galnoVio.Tests
{
    public class JobsTests
    {
        /// <summary>
        /// today holds the yyyyMMdd prefix that stamped date columns are compared against with
        /// StartsWith.
        /// </summary>
        readonly Functions fn = new Functions();
        readonly string today = DateTime.Now.ToString("yyyyMMdd");

        public JobsTests()
        {
            Db.Reset();
        }

        /// <summary>
        /// Returns the first inbox body for the user, or null when there is none, which the Monday
        /// test asserts for a paid ambassador.
        /// </summary>
        static string Inbox(decimal user)
        {
            return (string)Db.Scalar("select Body from User_Inbox where UserID = @p0", user);
        }

        [Fact]
        public void ProgramStartsAndRunsACycle()
        {
            // Enough rows that one cycle writes several hundred log rows, and the daily reminder ends it.
            for (int id = 301; id <= 320; id++)
            {
                // Twenty ambassadors, each with three transactions, two specific actions and two
                // clients in cycle 1, give the run enough work.
                QualifyingAmbassador(id, 3, 2, 2);
            }
            // With the reminder hour at 0, the test does not depend on the hour it runs at.
            Db.Exec("update AmbassadorProgram_Config set Regular_DailyReminderNotificationHour = 0");
            // The path is quoted so that a folder with spaces still reaches mono as one argument.
            Process program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "galnoVio.exe") + "\"") { UseShellExecute = false });
            try
            {
                // Polls once a second for at most 60 seconds; if the run has not finished by then,
                // the asserts below fail.
                for (int i = 0; i < 60 && !((string)Db.Scalar("select ReminderDatetreated from AmbassadorProgram_Config")).StartsWith(today); i++)
                {
                    Thread.Sleep(1000);
                }
                Assert.StartsWith(today, (string)Db.Scalar("select srv_dateProcessed from AmbassadorProgram_SrvDetails"));
                Assert.StartsWith(today, (string)Db.Scalar("select ReminderDatetreated from AmbassadorProgram_Config"));
            }
            finally
            {
                // Kill in finally stops the program even when an assert throws, so it cannot keep
                // writing to rows that later tests reset.
                program.Kill();
            }
        }

        [Fact]
        public void StaleInstanceIsTakenOverByPriorityOne()
        {
            // Service1 is OFF and Service2, at priority 2, is ON but was last processed a day ago.
            // The asserts expect Service1 to take over and turn ON, Service2 to turn OFF, and
            // exactly one maintenance notification.
            Db.Exec("update AmbassadorProgram_SrvDetails set srv_status = 'OFF'");
            Db.Exec("insert into AmbassadorProgram_SrvDetails(srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority) values ('AmbassadorProgramService2', 'ON', @p0, @p0, 2)", Db.Stamp(1));

            Assert.True(fn.checkSrvMaintenanceAndProcess());
            Assert.Equal("ON", Db.Scalar("select srv_status from AmbassadorProgram_SrvDetails where srv_name = 'AmbassadorProgramService1'"));
            Assert.Equal("OFF", Db.Scalar("select srv_status from AmbassadorProgram_SrvDetails where srv_name = 'AmbassadorProgramService2'"));
            Assert.Single(Db.Rows(Db.Main, "select id from Modules_Notifications where subject = 'Service AmbassadorProgramService1 Maintenance'"));
        }

        [Fact]
        public void TakeoverWaitsForEveryHigherPriorityToBeStale()
        {
            // Service1 gets priority 3 and competes with Live (priority 1, processed now) and
            // Stale (priority 2, a day old). While Live is fresh there is no takeover even though
            // Stale is old; once Live is also a day back, the takeover happens and Stale turns
            // OFF.
            Db.Exec("update AmbassadorProgram_SrvDetails set srv_status = 'OFF', priority = 3");
            Db.Exec("insert into AmbassadorProgram_SrvDetails(srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority) values ('Live', 'OFF', @p0, @p0, 1)", Db.Stamp(0));
            Db.Exec("insert into AmbassadorProgram_SrvDetails(srv_name, srv_status, srv_dateCreated, srv_dateProcessed, priority) values ('Stale', 'ON', @p0, @p0, 2)", Db.Stamp(1));

            Assert.False(fn.checkSrvMaintenanceAndProcess());
            Assert.Equal("ON", Db.Scalar("select srv_status from AmbassadorProgram_SrvDetails where srv_name = 'Stale'"));

            Db.Exec("update AmbassadorProgram_SrvDetails set srv_dateProcessed = @p0 where srv_name = 'Live'", Db.Stamp(1));
            Assert.True(fn.checkSrvMaintenanceAndProcess());
            Assert.Equal("OFF", Db.Scalar("select srv_status from AmbassadorProgram_SrvDetails where srv_name = 'Stale'"));
        }

        [Fact]
        public void InvitedClientsAreEnrolled()
        {
            // Invitations link users by mobile number, so the ambassador and the two invitees get
            // the plain numbers A, B and C instead of the shared default.
            Db.Ambassador(101, 0, 10);
            Db.Exec("update User_master set MobileNo = 'A' where UserID = 101");
            Db.User(102, mobile: "B");
            Db.User(103, mobile: "C");
            // The asserts expect only the one-day-old invitation to be enrolled, as an Active
            // client in cycle 0. Its 14-digit date comes back with 000 appended, matching the
            // 17-digit stamp form.
            string invited = DateTime.Now.AddDays(-1).ToString("yyyyMMddHHmmss");
            Db.Exec("insert into Users_Incentive_Invitations(InvitationFrom, InvitationTo, Status, DateCreated, DateEnrolled) values ('A', 'B', 'activated', @p0, @p0), ('A', 'C', 'activated', @p1, @p1)",
                invited, DateTime.Now.AddDays(-20).ToString("yyyyMMddHHmmss"));

            fn.GetAllRegularInvitationAmbassador();

            List<object[]> clients = Db.Rows(Db.Main, "select AmbassadorUserID, ClientUserID, Status, cycle, DateEnrolled from Users_Ambassadors_Clients");
            Assert.Single(clients);
            Assert.Equal(new object[] { 101m, 102m, "Active", 0, invited + "000" }, clients[0]);
        }

        [Fact]
        public void DemoClientsArePassedFreedOrReminded()
        {
            // Client 202 was treated 8 days ago and has TOPUPS, P2P and BILLPAY; 203 also has
            // three transactions, one of them MERCHANTEXTERNAL; 204 was treated 3 days ago. The
            // asserts expect 202 in cycle 1 with a 5.00 payment for cycle 0, 203 Deleted, and 204
            // still Active with a reminder sent to 201.
            Db.Ambassador(201, 0, 40);
            Db.Client(201, 202, 0, 8);
            Db.Transaction(1, 202, "TOPUPS", 1);
            Db.Transaction(2, 202, "P2P", 2);
            Db.Transaction(3, 202, "BILLPAY", 3);
            Db.Client(201, 203, 0, 8);
            Db.Transaction(4, 203, "P2P", 1);
            Db.Transaction(5, 203, "BILLPAY", 2);
            Db.Transaction(6, 203, "MERCHANTEXTERNAL", 3);
            Db.Client(201, 204, 0, 3);

            fn.RegularAmbassadorChild(fn.GetAmbassadorProgramConfig());

            Assert.Equal(1, Db.Scalar("select cycle from Users_Ambassadors_Clients where ClientUserID = 202"));
            Assert.Equal(new object[] { 201m, 5.00m, 0 }, Db.Rows(Db.Main, "select UserID, Amount, cycle from users_Ambassadors_Payment where ClientUserID = 202")[0]);
            Assert.Equal("Deleted", Db.Scalar("select Status from Users_Ambassadors_Clients where ClientUserID = 203"));
            Assert.Equal("Active", Db.Scalar("select Status from Users_Ambassadors_Clients where ClientUserID = 204"));
            Assert.Equal("Your friend +96170123456 has 4 days left to finish the demo.", Inbox(201));
            Assert.StartsWith(today, (string)Db.Scalar("select DateNotified from Users_Ambassadors where AmbassadorUserID = 201"));

            // A reminder kept for the inbox alone is written once, and the ambassador is stamped.
            Db.Exec("update AmbassadorProgram_Config set Regular_FirstdemoNotification = 0");
            Db.Ambassador(205, 0, 40);
            Db.Client(205, 206, 0, 3);
            // The second run must not add a second inbox row, which Single below checks.
            fn.RegularAmbassadorChild(fn.GetAmbassadorProgramConfig());
            fn.RegularAmbassadorChild(fn.GetAmbassadorProgramConfig());
            Assert.Equal("Your friend +96170123456 has 4 days left to finish the demo.", Db.Rows(Db.Main, "select Body from User_Inbox where UserID = 205").Single()[0]);
            Assert.StartsWith(today, (string)Db.Scalar("select DateNotified from Users_Ambassadors where AmbassadorUserID = 205"));
        }

        [Fact]
        public void CycleClientIsFreedOnlyWithThreeEmptyWeeks()
        {
            // Both clients are in cycle 1. 212's transactions are one, eight and nine days old,
            // and it stays Active, moves to cycle 2 and earns 10.00. 213's three transactions are
            // all from yesterday, and it is Deleted.
            Db.Ambassador(211, 0, 40);
            Db.Client(211, 212, 1, 30);
            Db.Transaction(11, 212, "P2P", 1);
            Db.Transaction(12, 212, "BILLPAY", 8);
            Db.Transaction(13, 212, "TOPUPS", 9);
            Db.Client(211, 213, 1, 30);
            Db.Transaction(14, 213, "P2P", 1);
            Db.Transaction(15, 213, "BILLPAY", 1);
            Db.Transaction(16, 213, "TOPUPS", 1);

            fn.RegularAmbassadorChild(fn.GetAmbassadorProgramConfig());

            Assert.Equal(new object[] { "Active", 2 }, Db.Rows(Db.Main, "select Status, cycle from Users_Ambassadors_Clients where ClientUserID = 212")[0]);
            Assert.Equal(10.00m, Db.Scalar("select Amount from users_Ambassadors_Payment where ClientUserID = 212"));
            Assert.Equal("Deleted", Db.Scalar("select Status from Users_Ambassadors_Clients where ClientUserID = 213"));
        }

        [Fact]
        public void RewardBatchRollsBackWhenAClientRowIsMissing()
        {
            Db.Ambassador(221, 0, 40);
            Db.Client(221, 222, 0, 8);
            // Client 299 has no row, so the batch of two returns false. The asserts check that the
            // work for 222 is undone too: its cycle stays 0 and no payment row exists.
            List<Users_Ambassadors_Clients> passed = new List<Users_Ambassadors_Clients>
            {
                new Users_Ambassadors_Clients { AmbassadorUserID = 221, ClientUserID = 222, cycle = 0 },
                new Users_Ambassadors_Clients { AmbassadorUserID = 221, ClientUserID = 299, cycle = 0 }
            };

            Assert.False(fn.UpdateAmbassadorClient(passed));
            Assert.Equal(0, Db.Scalar("select cycle from Users_Ambassadors_Clients where ClientUserID = 222"));
            Assert.Empty(Db.Rows(Db.Main, "select ID from users_Ambassadors_Payment"));
        }

        [Fact]
        public void DeletedClientsAreReviewed()
        {
            Db.Ambassador(231, 0, 40);
            Db.Client(231, 232, 0, 5, "Deleted");
            Db.Transaction(31, 232, "TOPUPS", 1);
            // Reset does not clear the log catalog, so the highest ID is taken first (0 when
            // empty) and only newer rows are read.
            object lastLog = Db.Rows(Db.Logs, "select coalesce(max(ID), 0) from AmbassadorProgram_Logs")[0][0];

            fn.DeletedRegularAmbassadorChild(fn.GetAmbassadorProgramConfig());

            List<object[]> logs = Db.Rows(Db.Logs, "select Description from AmbassadorProgram_Logs where ID > @p0 and FunctionName = 'GetAmbassadorChildActions'", lastLog);
            // The first new log names the client and its 5 days since treatment; the second holds
            // its actions as JSON.
            Assert.Equal("UserID: 232,NumberofDays:5", logs[0][0]);
            Assert.Contains("\"Description\":\"TOPUPS\",\"Weekof\":4", (string)logs[1][0]);
            Assert.Equal("Deleted", Db.Scalar("select Status from Users_Ambassadors_Clients where ClientUserID = 232"));
        }

        /// <summary>
        /// Builds an ambassador treated 28 days ago with the given specific-action count and
        /// one-day-old transactions of types TYPE0, TYPE1 and so on. It also adds children clients
        /// in cycle 1. For id 241 with three transactions and two children, the transaction ids are
        /// 24100 to 24102 and the client user ids 24101 and 24102.
        /// </summary>
        static void QualifyingAmbassador(decimal id, int transactions, int specific, int children)
        {
            Db.Ambassador(id, 0, 28, 0, specific);
            for (int i = 0; i < transactions; i++)
            {
                Db.Transaction((long)id * 100 + i, id, "TYPE" + i, 1);
            }
            for (int i = 1; i <= children; i++)
            {
                Db.Client(id, id * 100 + i, 1, 1);
            }
        }

        [Fact]
        public void RegularAmbassadorsArePaidOnMondaysAndReminded()
        {
            // On a Monday, 241 is expected to be paid 50, move to cycle 1 with its specific
            // actions reset to 0, and get no inbox message. In the same case, 245, with no
            // activity, turns Inactive with a missed-targets message. On other days nothing is
            // paid and 245 gets a progress reminder.
            bool monday = DateTime.Now.DayOfWeek == DayOfWeek.Monday;
            QualifyingAmbassador(241, 3, 2, 2);
            Db.Ambassador(245, 0, 28);

            Assert.True(fn.RegularPushPayment(fn.GetAmbassadorProgramConfig()));

            Assert.Equal(monday ? 1 : 0, Db.Rows(Db.Main, "select ID from users_Ambassadors_Payment where UserID = 241 and ClientUserID = 0 and Amount = 50").Count);
            Assert.Equal(monday ? new object[] { 1, 0 } : new object[] { 0, 2 }, Db.Rows(Db.Main, "select cycle, Regular_SpecificActions from Users_Ambassadors where AmbassadorUserID = 241")[0]);
            Assert.Null(Inbox(241));
            Assert.Equal(monday ? "Inactive" : "Active", Db.Scalar("select Status from Users_Ambassadors where AmbassadorUserID = 245"));
            Assert.StartsWith(monday ? "Dear F245, you missed this month's targets" : "Dear F245, you have 0 genuine actions, 0 specific actions and 0 active clients", Inbox(245));
            Assert.StartsWith(today, (string)Db.Scalar("select ReminderNotified from Users_Ambassadors where AmbassadorUserID = 245"));
        }

        [Fact]
        public void PayoutTakesTheSmallestLevelAndTruncatesTheAmount()
        {
            // On Monday the one payment is asserted as 12.34, the configured 12.345 cut to two
            // decimals, even though six children qualify.
            Db.Exec("update AmbassadorProgram_Config set Regular_MonthlyAmount = 12.345");
            QualifyingAmbassador(251, 3, 2, 6);

            fn.RegularPushPayment(fn.GetAmbassadorProgramConfig());

            List<object[]> paid = Db.Rows(Db.Main, "select Amount from users_Ambassadors_Payment where UserID = 251");
            if (DateTime.Now.DayOfWeek == DayOfWeek.Monday)
            {
                Assert.Equal(12.34m, paid.Single()[0]);
            }
            else
            {
                Assert.Empty(paid);
            }
        }

        [Fact]
        public void MerchantActionsAreGroupedByBranch()
        {
            // Merchant 900 names BranchName as its branch key and merchant 901 has no
            // customization. Transactions 9001 to 9003 go to 900 with branches B1, B1 and B2, and
            // 9004 goes to 901. The expected result gives branch names for 900's actions, keeps
            // the TOPUPS id 9010 as it is, and drops 9004.
            Db.Exec("insert into Merchant_Customizations(MerchantID, AmbassadorCustomizations) values (900, '{\"Branch\":\"BranchName\"}'), (901, NULL)");
            string[] branches = { "B1", "B1", "B2", "B3" };
            List<AmbassadorActionsByDay> actions = new List<AmbassadorActionsByDay>();
            for (int i = 0; i < branches.Length; i++)
            {
                Db.Transaction(9001 + i, 250, "MERCHANTEXTERNAL", 1, i < 3 ? 900 : 901);
                Db.Exec("insert into Transactions_AdditionalInfo(TranSimID, AdditionalInfo) values (@p0, @p1)", 9001 + i, "{\"BranchName\":\"" + branches[i] + "\"}");
                // AdditionalInfo carries the transaction's TranSimID as text, which
                // GetWallettoExternal uses to find its branch.
                actions.Add(new AmbassadorActionsByDay { AdditionalInfo = (9001 + i).ToString(), Description = "MERCHANTEXTERNAL" });
            }
            actions.Add(new AmbassadorActionsByDay { AdditionalInfo = "9010", Description = "TOPUPS" });

            List<AmbassadorActionsByDay> grouped = fn.GetWallettoExternal(actions);

            Assert.Equal(new[] { "B1", "B1", "B2", "9010" }, grouped.Select(a => a.AdditionalInfo));
        }

        [Fact]
        public void DailyReminderShowsProgressAndStampsTheDay()
        {
            // Ambassador 261 has nothing; 262 (type 1, cycle 2) has one specific action; 263 has
            // four transactions, three specific actions and one client; 264 has three clients and
            // cycle 2. Each gets a different progress message naming next month as the payout
            // month.
            Db.Ambassador(261, 0, 10);
            Db.Ambassador(262, 1, 10, 2, 1);
            QualifyingAmbassador(263, 4, 3, 1);
            QualifyingAmbassador(264, 0, 0, 3);
            Db.Exec("update Users_Ambassadors set cycle = 2 where AmbassadorUserID = 264");
            string month = DateTime.Now.AddMonths(1).ToString("MMMM");

            fn.RegularAmbassadorUsers(fn.GetAmbassadorProgramConfig());
            // ReminderDatetreated is asserted only after this call.
            fn.UpdateAmbassadorProgramConfig();

            Assert.Equal("Your progress: 0 genuine actions, 0 specific actions, 0 active clients. Start now to earn 50 on " + month + " 1st.", Inbox(261));
            Assert.Equal("Your progress: 0 genuine actions, 1 specific actions, 0 active clients. You are below target: reach it to earn 50 on " + month + " 1st.", Inbox(262));
            Assert.Equal("Your progress: 4 genuine actions, 3 specific actions, 1 active clients. You passed the target and can earn 100 on " + month + " 1st.", Inbox(263));
            Assert.Equal("Your progress: 0 genuine actions, 0 specific actions, 3 active clients. You are on track to earn 50 on " + month + " 1st.", Inbox(264));
            Assert.StartsWith(today, (string)Db.Scalar("select ReminderNotified from Users_Ambassadors where AmbassadorUserID = 262"));
            Assert.StartsWith(today, (string)Db.Scalar("select ReminderDatetreated from AmbassadorProgram_Config"));
        }

        [Fact]
        public void ProfessionalsArePaidPerUniquePayerOrDeleted()
        {
            // Two type 2 ambassadors each need at least one payer and a minimum of 10. 271
            // receives 15 and 20 from two payers and is expected to get 2.00 for cycle 2 and move
            // to cycle 3. 275 receives 20 and 5 and is expected to be Deleted.
            Db.Ambassador(271, 2, 30, 2);
            Db.Ambassador(275, 2, 30);
            Db.Exec("update Users_Ambassadors set Professional_MinimumUsers = 1, Professional_MinimumAmount = 10");
            Db.Transaction(71, 272, "P2P", 1, 271, 15);
            Db.Transaction(72, 273, "P2P", 1, 271, 20);
            Db.Transaction(73, 274, "P2P", 1, 275, 20);
            Db.Transaction(74, 276, "P2P", 1, 275, 5);

            fn.ProfessionalsAmbassadorUsers(fn.GetAmbassadorProgramConfig());

            Assert.Equal(new object[] { 2.00m, 2 }, Db.Rows(Db.Main, "select Amount, cycle from users_Ambassadors_Payment where UserID = 271")[0]);
            Assert.Equal(new object[] { "Active", 3 }, Db.Rows(Db.Main, "select Status, cycle from Users_Ambassadors where AmbassadorUserID = 271")[0]);
            Assert.Equal("Deleted", Db.Scalar("select Status from Users_Ambassadors where AmbassadorUserID = 275"));
        }

        [Fact]
        public void PushWritesInboxAndSendsToTheServiceOfEachAppVersion()
        {
            // 281 is on 4.0.0 with an iPhone and 282 on 3.9.1 with an Android model. The expected
            // log lines send 281 to the new service as ios with its inbox id, and 282 to the old
            // service as android with an empty inbox id.
            Db.Ambassador(281, 0, 10);
            Db.Exec("update User_master set AppVersion = '4.0.0', Model = 'iPhone 13' where UserID = 281");
            Db.Ambassador(282, 0, 10);
            Db.Exec("update User_master set AppVersion = '3.9.1', Model = 'SM-A515F' where UserID = 282");
            string pushes = Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA"), "pushes.log");
            List<TemplateForm> messages = new List<TemplateForm>
            {
                new TemplateForm { UserId = 281, Message = "Hello 281" },
                new TemplateForm { UserId = 282, Message = "Hello 282" }
            };

            Assert.Equal("1", fn.Push(messages, "281,282", "CHILD"));

            object inbox = Db.Scalar("select ID from User_Inbox where UserID = 281 and Flag = '3' and Subject = 'Ambassador Program'");
            Assert.Equal("Hello 282", Inbox(282));
            // The push can reach the log after Push returns, so the file is read up to 20 times,
            // half a second apart, until 281's token appears.
            for (int i = 0; i < 20 && !File.ReadAllText(pushes).Contains("token281"); i++)
            {
                Thread.Sleep(500);
            }
            string[] lines = File.ReadAllLines(pushes);
            Assert.Contains("new\ttoken281\tios\t281\t" + inbox + "\tHello 281", lines);
            Assert.Contains("old\ttoken282\tandroid\t282\t\tHello 282", lines);
            // Both ambassadors are expected to have DateNotified stamped today.
            Assert.Equal(2, Db.Rows(Db.Main, "select ID from Users_Ambassadors where DateNotified like @p0", today + "%").Count);
        }

        [Fact]
        public void LogsAreWrittenToTheLogCatalog()
        {
            // A fresh GUID as the description finds exactly these rows in the log catalog, which
            // Reset does not clear.
            string mark = Guid.NewGuid().ToString();

            Assert.True(fn.InsertLogs("LogTest", mark));
            Assert.True(fn.InsertErrorLogs("LogErrorTest", new Exception(mark)));

            List<object[]> rows = Db.Rows(Db.Logs, "select ApplicationName, FunctionName from AmbassadorProgram_Logs where Description = @p0 order by ID", mark);
            Assert.Equal(new object[] { "AmbassadorProgramService1", "LogTest" }, rows[0]);
            Assert.Equal(new object[] { "AmbassadorProgramService1", "LogErrorTest" }, rows[1]);
        }

        [Fact]
        public void PushInboxWritesInboxRows()
        {
            // User 291 has no rows; the inbox row is written for the id alone.
            Assert.Equal("1", fn.PushInbox(new List<TemplateForm> { new TemplateForm { UserId = 291, Message = "Hi" } }));
            Assert.Equal("AmbassadorProgramService", Db.Scalar("select Generator from User_Inbox where UserID = 291 and Body = 'Hi'"));
        }

        [Fact]
        public void GetUserInfoFillsUsersAndRejectsNonNumericIds()
        {
            Db.User(292);
            List<Users> users = fn.GetUserInfo(new List<Users> { new Users { UserID = 292 } }, "292");

            Assert.Equal(new[] { Db.Mobile, "F292 L292", "W292" }, new[] { users[0].MobileNo, users[0].Name, users[0].Account });
            // One non-numeric id in the list makes the whole call return null.
            Assert.Null(fn.GetUserInfo(new List<Users> { new Users { UserID = 292 } }, "292,abc"));
        }

        [Fact]
        public void GetTranIDonSimulationGivesTheNextId()
        {
            // Two calls in a row must give consecutive ids.
            int first = fn.GetTranIDonSimulation();
            Assert.Equal(first + 1, fn.GetTranIDonSimulation());
        }

        [Fact]
        public void ValidQueryRunsAsADryRun()
        {
            // ValidQuery must accept a valid update without changing LastTransactionID, and return
            // false for a missing table.
            object id = Db.Scalar("select LastTransactionID from SystemIDs");

            Assert.True(fn.ValidQuery("update SystemIDs set LastTransactionID = 5"));
            Assert.Equal(id, Db.Scalar("select LastTransactionID from SystemIDs"));
            Assert.False(fn.ValidQuery("update NoSuchTable set x = 1"));
        }
    }
}
