/*
 * Polls forever: each pass reloads the config, runs the four regular steps only when
 * checkSrvMaintenanceAndProcess returns true, then at most once a day, gated by hour and
 * ReminderDatetreated, the reminder and payment-day steps, and always ends by sleeping
 * srv_MsTimeDelay milliseconds from that pass's config.
 */
using System;
using System.Threading;
using galnoVio.Models;

namespace galnoVio
{
    class Program
    {
        static void Main(string[] args)
        {
            Functions fn = new Functions();
            while (true)
            {
                AmbassadorProgram_Config config = fn.GetAmbassadorProgramConfig();
                if (fn.checkSrvMaintenanceAndProcess())
                {
                    fn.GetAllRegularInvitationAmbassador();
                    fn.RegularAmbassadorChild(config);
                    fn.DeletedRegularAmbassadorChild(config);
                    fn.RegularPushPayment(config);
                    DateTime now = DateTime.Now;
                    if (now.Hour >= config.Regular_DailyReminderNotificationHour && !config.ReminderDatetreated.StartsWith(now.ToString("yyyyMMdd")))
                    {
                        if (config.Regular_DailyReminderNotification)
                        {
                            fn.RegularAmbassadorUsers(config);
                        }
                        if (now.Day == config.Professional_PaymentDay)
                        {
                            fn.ProfessionalsAmbassadorUsers(config);
                        }
                        // The next pass re-reads the config, and the daily block runs again on
                        // that pass unless ReminderDatetreated now starts with today's date.
                        fn.UpdateAmbassadorProgramConfig();
                    }
                }
                Thread.Sleep(config.srv_MsTimeDelay);
            }
        }
    }
}
