// Zástupce GoPay .NET SDK (balíček GOPAY.NET zde není k dispozici) spolu s platební bránou GoPay:
// platby drží v paměti procesu. Nová platba zůstává nezaplacená (Created), dokud její stav
// nenastaví test vlastním voláním GPConnector.SetPaymentState.
using GoPay.Model;
using GoPay.Model.Payment;
using GoPay.Model.Payments;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GoPay
{
    public class GPClientException : Exception
    {
        public GPClientException(string message) : base(message)
        {
            Error = new APIError { ErrorMessages = new List<ErrorMessage> { new ErrorMessage { Message = message } } };
        }

        public APIError Error { get; }
    }

    public class GPConnector
    {
        private static readonly ConcurrentDictionary<long, Payment> payments = new ConcurrentDictionary<long, Payment>();
        private static long lastId = 3000000000;

        private readonly string apiUrl;
        private readonly string clientId;
        private readonly string clientSecret;
        private bool hasToken;

        public GPConnector(string apiUrl, string clientId, string clientSecret, bool setSecurityProtocol = true)
        {
            this.apiUrl = apiUrl;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        /// <summary>
        /// This stub's GetAppToken only checks that both credentials are non-empty and sets a flag,
        /// whereas the SDK requests an OAuth access token from the GoPay API.
        /// </summary>
        public GPConnector GetAppToken()
        {
            if (String.IsNullOrEmpty(clientId) || String.IsNullOrEmpty(clientSecret))
                throw new GPClientException("Invalid client credentials");
            hasToken = true;
            return this;
        }

        /// <summary>
        /// Založí platbu ve stavu Created, brána ji odmítne jako GoPay
        /// </summary>
        public Payment CreatePayment(BasePayment payment)
        {
            if (!hasToken)
                throw new GPClientException("Access token is missing");
            if (payment.Amount <= 0)
                throw new GPClientException("Amount must be greater than 0");
            if (String.IsNullOrEmpty(payment.Payer?.Contact?.Email))
                throw new GPClientException("Payer e-mail is missing");
            if (payment.Items.Sum(it => it.Amount) != payment.Amount)
                throw new GPClientException("Sum of items does not match the payment amount");
            var id = Interlocked.Increment(ref lastId);
            var created = new Payment
            {
                Id = id,
                GwUrl = new Uri(new Uri(apiUrl), "/gw/v3/" + id).ToString(),
                State = Payment.SessionState.Created
            };
            payments[id] = created;
            return created;
        }

        public Payment PaymentStatus(long id) =>
            payments.TryGetValue(id, out var payment) ? payment : throw new GPClientException($"Payment {id} not found");

        /// <summary>
        /// Jen pro testy: plátce na bráně zaplatil, zrušil nebo nechal vypršet platbu
        /// </summary>
        public static void SetPaymentState(long id, Payment.SessionState state) => payments[id].State = state;
    }
}

namespace GoPay.Common
{
    public enum Currency
    {
        CZK,
        EUR,
        PLN,
        USD,
        GBP,
        HUF,
        RON,
        BGN
    }
}

namespace GoPay.Model
{
    public class APIError
    {
        public List<ErrorMessage> ErrorMessages { get; set; }
    }

    public class ErrorMessage
    {
        public string Message { get; set; }
    }
}

namespace GoPay.Model.Payment
{
    public class BasePayment
    {
        public GoPay.Common.Currency Currency { get; set; }
        public string Lang { get; set; }
        public string OrderNumber { get; set; }
        public long Amount { get; set; }
        public Target Target { get; set; }
        public Callback Callback { get; set; }
        public Payer Payer { get; set; }
        public List<OrderItem> Items { get; set; }
    }

    public class Target
    {
        public enum TargetType
        {
            ACCOUNT
        }

        public long GoId { get; set; }
        public TargetType Type { get; set; }
    }

    public class Callback
    {
        public string NotificationUrl { get; set; }
        public string ReturnUrl { get; set; }
    }

    public class Payer
    {
        public PayerContact Contact { get; set; }
    }

    public class PayerContact
    {
        public string Email { get; set; }
    }
}

namespace GoPay.Model.Payments
{
    public class Payment
    {
        public enum SessionState
        {
            Created,
            Paid,
            Canceled,
            Timeouted
        }

        public long Id { get; set; }
        public string GwUrl { get; set; }
        public SessionState State { get; set; }
    }

    public class OrderItem
    {
        public string Name { get; set; }
        public long Count { get; set; }
        public long Amount { get; set; }
    }
}
