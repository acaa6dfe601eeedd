/*
 * Wraps SoapHttpClientProtocol: SendPushMsgMulti posts one SOAP call with a sender, an array of
 * doNotification records and a NotificationTypes value and waits for the reply, while the Async
 * variant starts the same call and returns at once, its callback doing nothing with the outcome.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

// Client proxy of the push service for app versions from Functions.oldApp on (Web Reference "Push").
namespace galnoVio.Push
{
    [WebServiceBinding(Name = "MPSoap", Namespace = "http://tempuri.org/")]
    public class MP : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/SendPushMsgMulti", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SendPushMsgMulti(string Sender, doNotification[] Notifications, NotificationTypes Type)
        {
            Invoke("SendPushMsgMulti", new object[] { Sender, Notifications, Type });
        }

        public void SendPushMsgMultiAsync(string Sender, doNotification[] Notifications, NotificationTypes Type)
        {
            InvokeAsync("SendPushMsgMulti", new object[] { Sender, Notifications, Type }, state => { });
        }
    }

    public class doNotification
    {
        public string Token { get; set; }
        public string Flag { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The one field the PushOld record lacks; like every field here it travels as a string.
        /// </summary>
        public string InboxID { get; set; }
        public string Type { get; set; }
        public string UserID { get; set; }
    }

    public enum NotificationTypes
    {
        Others
    }
}
