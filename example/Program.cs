/*
 * Drives one GoPay payment through the host flow. The Order read from the JSON file in args[0] is
 * saved to repository "base", and the service configured for that same repository creates its
 * payment and prints the gateway URL. The notify and return actions are then called the way the
 * gateway would call them, with the payment id as the id query parameter. The order is reloaded
 * afterwards to print what the actions stored; exit code 1 means a payment step threw.
 */
using Elvavex.Common;
using Elvavex.Shop.Models;
using Elvavex.Shop.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Elvavex.Payments.GoPayPayments.Example
{
    /// <summary>
    /// Dělá část hostitele: uloží objednávku, založí platbu a volá akce jako platební controller
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // args[0] must name a readable JSON file holding an Order. This read and the save
            // below run outside the try block, so a failure here does not become exit code 1.
            var order = JsonSerializer.Deserialize<Order>(File.ReadAllText(args[0]));
            using (var dbContext = RepositoryDbContext.Create("base"))
                dbContext.Save(order);

            var service = new GoPayPaymentService("gopay", NullLogger.Instance, new OrderService())
            {
                ElvavexMode = true,
                RepositoryName = "base",
                ClientId = "1234567890",
                ClientSecureKey = "sandbox-secret",
                GopayId = 8123456789,
                ReturnUrl = "https://eshop.example.com/platby/return",
                NotifyUrl = "https://eshop.example.com/platby/notify",
                PayOrderStateUUID = "b1f5e0c2-0d6a-4f3e-9a51-7c2d8e4b9f10",
                CancelOrderStateUUID = "e7a3c9d4-2b8f-4e61-8d05-1f6b3a9c7e22",
                PaymentInfoPage = "platba"
            };
            try
            {
                await service.NewOrder(order, true);
                Console.WriteLine($"Platební brána: {await service.GetPayUrl(order)}");
                var context = new ControllerContext
                {
                    HttpContext = new DefaultHttpContext { Request = { QueryString = new QueryString("?id=" + order.PaySystemCode.Split('=')[0]) } }
                };
                // The casts throw InvalidCastException if an action returns another result type,
                // and the catch below reports that as exit code 1.
                var notify = (ContentResult)await service.CallAction(context, "notify");
                Console.WriteLine($"notify: {notify.Content}");
                var redirect = (RedirectResult)await service.CallAction(context, "return");
                Console.WriteLine($"return: {redirect.Url}");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            using (var dbContext = RepositoryDbContext.Create("base"))
            {
                var stored = dbContext.Set<Order>().Single(it => it.Id == order.Id);
                // Nothing here changes the payment's state, so it stays Created and, as the tests
                // show, the order state is left as it was; a null state prints as "(beze změny)".
                Console.WriteLine($"Objednávka {stored.Number}: PaySystemCode {stored.PaySystemCode}, PayState {stored.PayState}, stav {stored.OrderStateUUID ?? "(beze změny)"}");
            }
            return 0;
        }
    }
}
