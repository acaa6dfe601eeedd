/*
 * Holds plain data records: every class has only public auto-properties and no logic, so any rule
 * about their values lives in the code that fills and reads them. The main loop reads
 * AmbassadorProgram_Config once per pass for its pause, its daily-block hour and date check, and
 * the professional step's day of month. Several classes repeat the same fields with the same
 * types, such as AmbassadorUserID, cycle and Status, and most dates are held as strings, not
 * DateTime.
 */
using System;
using System.Collections.Generic;

namespace galnoVio.Models
{
    public class AmbassadorProgram_Config
    {
        public int srv_minutesToNotifyMaintenance { get; set; }
        /// <summary>
        /// Milliseconds the main loop sleeps after every pass, taken from the config read at the
        /// start of that pass; 0 starts the next pass at once, -1 makes Thread.Sleep wait forever
        /// and any other negative value makes it throw ArgumentOutOfRangeException.
        /// </summary>
        public int srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set; }
        public decimal Regular_Amountdemocycle { get; set; }
        public decimal Regular_Amountfisrtcycle { get; set; }
        public decimal Regular_Amountsecondcycle { get; set; }
        public int Regular_Actionsdemocycle { get; set; }
        public int Regular_Actionsfisrtcycle { get; set; }
        public int Regular_Actionssecondcycle { get; set; }
        public int Regular_DemoDuration { get; set; }
        public int Regular_CycleDuration { get; set; }
        public string Datecreated { get; set; }
        public decimal Professional_AmountPerUser { get; set; }
        /// <summary>
        /// Compared with DateTime.Now.Day inside the daily block, so the professional step runs at
        /// most on that one day of each month; a value outside 1 to 31 never matches, and 29 to 31
        /// are skipped in months that lack that day.
        /// </summary>
        public int Professional_PaymentDay { get; set; }
        public bool Regular_FirstdemoNotification { get; set; }
        public bool Regular_SeconddemoNotification { get; set; }
        public bool Regular_FirstdemoInbox { get; set; }
        public bool Regular_SeconddemoInbox { get; set; }
        public int Regular_DayofFirstNotification { get; set; }
        public int Regular_DayofSecondNotification { get; set; }
        public int Regular_Genuine { get; set; }
        public int Regular_Specific { get; set; }
        public int Regular_ChildCount { get; set; }
        public int Regular_Genuine_Second { get; set; }
        public int Regular_Specific_Second { get; set; }
        public int Regular_ChildCount_Second { get; set; }
        public decimal Regular_MonthlyAmount { get; set; }
        /// <summary>
        /// Gates only the regular reminder step of the daily block; the professional step and the
        /// config update still run when it is false.
        /// </summary>
        public bool Regular_DailyReminderNotification { get; set; }
        /// <summary>
        /// Once the hour is reached, the main loop compares the start of this text with today's
        /// date in yyyyMMdd form to tell whether the daily block already ran; a null value makes
        /// that StartsWith call throw NullReferenceException.
        /// </summary>
        public string ReminderDatetreated { get; set; }
        /// <summary>
        /// Local hour from which the daily block may run; the test is &gt;=, so a pass at any later
        /// hour of the same day still runs it, and a value above 23 means it never runs.
        /// </summary>
        public int Regular_DailyReminderNotificationHour { get; set; }
    }

    public class WindowsServiceDescription
    {
        public int id { get; set; }
        /// <summary>
        /// Unlike the string dates elsewhere, these are DateTime values, so an unset one reads as
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime srv_dateCreated { get; set; }
        public DateTime srv_dateProcessed { get; set; }
        public string srv_name { get; set; }
        public string srv_status { get; set; }
        public int srv_TreatedBy { get; set; }
        public int priority { get; set; }
    }

    public class Modules_Notifications
    {
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public string date { get; set; }
    }

    public class DynamicText
    {
        public decimal ID { get; set; }
        public byte ClientType { get; set; }
        public string Form { get; set; }
        public string Functions { get; set; }
        public string Event { get; set; }
        public string CurrentText { get; set; }
        public byte IsLatin { get; set; }
    }

    public class Users
    {
        public decimal UserID { get; set; }
        public string MobileNo { get; set; }
        public string Name { get; set; }
        public string Account { get; set; }
    }

    public class RegularAmbassadorUser
    {
        public decimal AmbassadorUserID { get; set; }
        public decimal Diffrence { get; set; }
        public int Regular_SpecificActions { get; set; }
        public int cycle { get; set; }
        public string Fname { get; set; }
    }

    public class AmbassadorActionsByDay
    {
        public string AdditionalInfo { get; set; }
        public decimal UserID { get; set; }
        public string Description { get; set; }
        public int Weekof { get; set; }
    }

    public class User_Master
    {
        public decimal UserID { get; set; }
        public string Model { get; set; }
        public string Token { get; set; }
        public byte isLatinText { get; set; }
        public string Gender { get; set; }
        public string AppVersion { get; set; }
    }

    public class CustomizedMerchant
    {
        public int MerchantID { get; set; }
        public string ObjectFormat { get; set; }
        /// <summary>
        /// The class creates no dictionary, so this is null until a caller assigns one.
        /// </summary>
        public Dictionary<string, string> AmbassadorCustomizations { get; set; }
    }

    public class TransactionsAdditionalInfo
    {
        public long TranSimID { get; set; }
        public string AdditionalInfo { get; set; }
        public int ReceiverID { get; set; }
    }

    public class Users_Ambassadors_Clients
    {
        public decimal ID { get; set; }
        public decimal AmbassadorUserID { get; set; }
        public decimal ClientUserID { get; set; }
        public string Status { get; set; }
        public int cycle { get; set; }
        public string DateEnrolled { get; set; }
        public string DateNotified { get; set; }
        public string DateTreated { get; set; }
        public string MobileNo { get; set; }
        public string gender { get; set; }
        public string AmbassadorDateNotified { get; set; }
    }

    public class Users_Ambassadors
    {
        public decimal ID { get; set; }
        public decimal AmbassadorUserID { get; set; }
        public string Status { get; set; }
        public string DateTreated { get; set; }
        public string DateNotified { get; set; }
        public decimal Professional_MinimumAmount { get; set; }
        public int Professional_MinimumUsers { get; set; }
        public int Regular_SpecificActions { get; set; }
        public int cycle { get; set; }
    }

    public class TemplateForm
    {
        public decimal UserId { get; set; }
        public string Message { get; set; }
    }

    public class InvitaionAmbasador
    {
        public decimal ChildID { get; set; }
        public decimal AmbassadorUserID { get; set; }
        public string DateEnrolled { get; set; }
    }

    public class ProAmbassadors
    {
        public decimal AmbassadorUserID { get; set; }
        public decimal Amount { get; set; }
        public int cycle { get; set; }
    }

    public class User_Inbox
    {
        public decimal ID { get; set; }
        /// <summary>
        /// An int here, while the other classes hold user ids as decimal; an explicit
        /// decimal-to-int cast of such an id drops any fraction and throws OverflowException beyond
        /// the int range.
        /// </summary>
        public int UserID { get; set; }
        public string Body { get; set; }
        public string Subject { get; set; }
    }
}
