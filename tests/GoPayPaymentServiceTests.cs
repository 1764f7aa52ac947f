/*
 * Exercises GoPayPaymentService against the in-memory host and GoPay classes. Each test builds a
 * service bound to its own repository, saves an order there as the host would, and then drives
 * NewOrder, GetPayUrl, CheckOrderState or CallAction. Payment outcomes are simulated with
 * GPConnector.SetPaymentState, using the id parsed from PaySystemCode. Results are checked both on
 * the order object and on a fresh read from the repository, and failures by exact exception type
 * and message.
 */
using Elvavex.Common;
using Elvavex.Shop.Models;
using Elvavex.Shop.Services;
using GoPay;
using Payment = GoPay.Model.Payments.Payment;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Elvavex.Payments.GoPayPayments.Tests
{
    public class GoPayPaymentServiceTests
    {
        /// <summary>
        /// Each test instance gets a fresh GUID. xUnit constructs the class anew for every test, so
        /// each test reads and writes its own in-memory database, while GoPay payments live in one
        /// static store whose ids keep rising across tests.
        /// </summary>
        private readonly string repository = Guid.NewGuid().ToString();

        private GoPayPaymentService CreateService() => new GoPayPaymentService("gopay", NullLogger.Instance, new OrderService())
        {
            ElvavexMode = true,
            RepositoryName = repository,
            ClientId = "client",
            ClientSecureKey = "secret",
            GopayId = 8123456789,
            ReturnUrl = "https://shop.test/platby/return",
            NotifyUrl = "https://shop.test/platby/notify",
            PayOrderStateUUID = "zaplaceno",
            CancelOrderStateUUID = "storno",
            PaymentInfoPage = "platba"
        };

        // Objednávka uložená v repozitáři jako u hostitele; položky nepokrývají celkovou cenu (dopravné)
        private Order SavedOrder(string email = "zakaznik@example.com", int paymentId = 5)
        {
            // The items add up to 199.80 + 50 = 249.80 against a total of 349.90, which leaves
            // 100.10 not covered by any item. paymentId 5 is the value the tests treat as a GoPay
            // order, and 1 as another payment method.
            var order = new Order
            {
                UUID = Guid.NewGuid().ToString(),
                Number = "2026001",
                Email = email,
                Currency = "CZK",
                PriceTotal = 349.90M,
                PaymentId = paymentId,
                Repository = repository,
                Items = new List<OrderItem>
                {
                    new OrderItem { Title = "Hrnek", Amount = 2, PriceTotal = 199.80M },
                    new OrderItem { Title = "Podtácek", Amount = 1, PriceTotal = 50M }
                }
            };
            // Saving assigns Id, which Stored uses to find this order again.
            using (var dbContext = RepositoryDbContext.Create(repository))
                dbContext.Save(order);
            return order;
        }

        private async Task<Order> PaidOrder(GoPayPaymentService service, Payment.SessionState state)
        {
            var order = SavedOrder();
            await service.NewOrder(order, true);
            // Only the payment's state changes here; the order is untouched until CheckOrderState
            // or a notify call reads the payment.
            GPConnector.SetPaymentState(PayId(order), state);
            return order;
        }

        private Order Stored(Order order)
        {
            // A new context tracks nothing yet, so the query reads the saved row rather than the
            // order object the test holds.
            using (var dbContext = RepositoryDbContext.Create(repository))
                return dbContext.Set<Order>().Single(it => it.Id == order.Id);
        }

        private static long PayId(Order order) => long.Parse(order.PaySystemCode.Split('=')[0]);

        private static ControllerContext Request(string query) =>
            new ControllerContext { HttpContext = new DefaultHttpContext { Request = { QueryString = new QueryString(query) } } };

        [Fact]
        public async Task NewOrder_CreatesPaymentOnceAndOnlyForGoPayOrders()
        {
            var service = CreateService();
            var order = SavedOrder();
            await service.NewOrder(order, true);
            var id = PayId(order);
            Assert.Equal($"{id}=https://gw.sandbox.gopay.com/gw/v3/{id}", order.PaySystemCode);
            Assert.Equal(order.PaySystemCode, Stored(order).PaySystemCode);

            // A second call must reuse the existing payment rather than create one with a new id.
            await service.NewOrder(order, true);
            Assert.Equal(id, PayId(order));

            var other = SavedOrder(paymentId: 1);
            await service.NewOrder(other, true);
            Assert.Null(Stored(other).PaySystemCode);
        }

        [Fact]
        public async Task NewOrder_RefusedPaymentEndsInCommunicationError()
        {
            var order = SavedOrder(email: "");
            // Assert.ThrowsAsync<Exception> matches the exact type only. The GPClientException
            // raised for the empty e-mail must therefore reach the caller wrapped in a plain
            // Exception, whose message still contains the gateway's text.
            var ex = await Assert.ThrowsAsync<Exception>(() => CreateService().NewOrder(order, true));
            Assert.StartsWith("Chyba komunikace s GoPay: ", ex.Message);
            Assert.Contains("Payer e-mail is missing", ex.Message);
            Assert.Null(order.PaySystemCode);
        }

        [Fact]
        public async Task GetPayUrl_GivesGatewayUrlOrRefusesBadCode()
        {
            var service = CreateService();
            var order = SavedOrder();
            await service.NewOrder(order, true);
            Assert.Equal($"https://gw.sandbox.gopay.com/gw/v3/{PayId(order)}", await service.GetPayUrl(order));

            // A null PaySystemCode gives ArgumentNullException, while a code with no '=' part is
            // refused as a wrongly assigned payment.
            await Assert.ThrowsAsync<ArgumentNullException>(() => service.GetPayUrl(new Order()));
            var ex = await Assert.ThrowsAsync<Exception>(() => service.GetPayUrl(new Order { PaySystemCode = "12345" }));
            Assert.Equal("Chyba platby: Objednávka má chybně přiřazenu platbu.", ex.Message);
        }

        /// <summary>
        /// Paid maps to PayOrderStateUUID ("zaplaceno") with PayState 20, Canceled and Timeouted
        /// both map to CancelOrderStateUUID ("storno") with 30, and Created leaves the order state
        /// null and PayState 0.
        /// </summary>
        [Theory]
        [InlineData(Payment.SessionState.Paid, "zaplaceno", 20)]
        [InlineData(Payment.SessionState.Canceled, "storno", 30)]
        [InlineData(Payment.SessionState.Timeouted, "storno", 30)]
        [InlineData(Payment.SessionState.Created, null, 0)]
        public async Task CheckOrderState_TurnsPaymentStateIntoOrderState(Payment.SessionState state, string stateUUID, int payState)
        {
            var service = CreateService();
            var order = await PaidOrder(service, state);
            await service.CheckOrderState(order, true);
            var stored = Stored(order);
            Assert.Equal((stateUUID, payState), (order.OrderStateUUID, order.PayState));
            Assert.Equal((stateUUID, payState), (stored.OrderStateUUID, stored.PayState));
        }

        [Theory]
        [InlineData(null, "Chyba platby: Objednávka nenalezena.")]
        [InlineData("", "Chyba platby: Objednávka nemá přiřazenu platbu.")]
        [InlineData("abc=https://gw.sandbox.gopay.com/gw/v3/abc", "Chyba platby: Objednávka má chybný kód platby (není číslo).")]
        public async Task CheckOrderState_RefusesOrderWithoutValidPayment(string paySystemCode, string message)
        {
            var order = paySystemCode == null ? null : new Order { PaySystemCode = paySystemCode };
            var ex = await Assert.ThrowsAsync<Exception>(() => CreateService().CheckOrderState(order, true));
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public async Task CallAction_NotifySetsStoredOrderState()
        {
            var service = CreateService();
            var order = await PaidOrder(service, Payment.SessionState.Paid);
            // The service finds the order only through the id query parameter, and the test's
            // order object is never passed in, so the check below reads the stored row.
            var result = Assert.IsType<ContentResult>(await service.CallAction(Request($"?id={PayId(order)}"), "notify"));
            Assert.Equal(("text/plain", "Ok"), (result.ContentType, result.Content));
            var stored = Stored(order);
            Assert.Equal(("zaplaceno", 20), (stored.OrderStateUUID, stored.PayState));
        }

        [Fact]
        public async Task CallAction_ReturnRedirectsToPaymentPage()
        {
            var service = CreateService();
            var order = await PaidOrder(service, Payment.SessionState.Created);
            var result = Assert.IsType<RedirectResult>(await service.CallAction(Request($"?id={PayId(order)}"), "return"));
            // With PaymentInfoPage "platba" the redirect goes to "/platba?orderUUID=<order UUID>",
            // even while the payment is still Created.
            Assert.Equal($"/platba?orderUUID={order.UUID}", result.Url);
        }

        [Fact]
        public async Task CallAction_RefusesMissingIdUnknownOrderActionOrPage()
        {
            var service = CreateService();
            var order = await PaidOrder(service, Payment.SessionState.Created);
            var request = Request($"?id={PayId(order)}");
            var ex = await Assert.ThrowsAsync<Exception>(() => service.CallAction(Request(""), "notify"));
            Assert.Equal("Parametr id is required.", ex.Message);
            ex = await Assert.ThrowsAsync<Exception>(() => service.CallAction(Request("?id=42"), "notify"));
            Assert.Equal("Nenalezena objednávka s kódem platby '42'", ex.Message);
            ex = await Assert.ThrowsAsync<Exception>(() => service.CallAction(request, "cancel"));
            Assert.StartsWith("Neznámá akce cancel", ex.Message);
            // Clearing the page comes last because the return action needs it; with no page set,
            // the lookup fails and the message shows the empty page name.
            service.PaymentInfoPage = null;
            ex = await Assert.ThrowsAsync<Exception>(() => service.CallAction(request, "return"));
            Assert.Equal("Nenalezena stránka ''", ex.Message);
        }
    }
}
