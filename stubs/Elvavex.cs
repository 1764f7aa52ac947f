// Zástupce hostitelské platformy Elvavex, kterou zde nelze mít: jen členy, které volá platební plug-in a příklad.
// Repozitář objednávek je EF Core s poskytovatelem InMemory.
using Elvavex.Common;
using Elvavex.Contents;
using Elvavex.Shop.Models;
using Elvavex.Sites;
using Elvavex.Web.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Elvavex.Common
{
    public interface IKeyService<TKey>
    {
        TKey ServiceKey { get; set; }
        int CompareKey(TKey compareTo);
    }

    /// <summary>
    /// Kontext jednoho pojmenovaného repozitáře, data sdílí všechny kontexty stejného jména v procesu
    /// </summary>
    public class RepositoryDbContext : DbContext
    {
        private static readonly InMemoryDatabaseRoot root = new InMemoryDatabaseRoot();

        private RepositoryDbContext(DbContextOptions options) : base(options)
        {
        }

        public static RepositoryDbContext Create(string name) =>
            new RepositoryDbContext(new DbContextOptionsBuilder().UseInMemoryDatabase(name, root).Options);

        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Order>();

        /// <summary>
        /// Přidá novou entitu nebo aktualizuje uloženou a uloží
        /// </summary>
        public void Save<T>(T entity) where T : class
        {
            Update(entity);
            SaveChanges();
        }
    }
}

namespace Elvavex.Contents
{
    public class Content
    {
        public string Path { get; set; }

        /// <summary>
        /// Vrátí obsah, pokud na své cestě existuje (zde každá neprázdná cesta), jinak null
        /// </summary>
        public T AsActual<T>() where T : Content => String.IsNullOrEmpty(Path) ? null : this as T;
    }
}

namespace Elvavex.Helpers
{
    public static class LogHelper
    {
        public static void LogException<T>(Exception ex, string message = null) =>
            Console.Error.WriteLine($"{typeof(T).Name}: {message ?? ex.Message}");
    }

    public static class JsonHelper
    {
        public static string ToJson(object value) => JsonSerializer.Serialize(value);
    }

    public static class EnumerableExtensions
    {
        public static string Join(this IEnumerable<string> values, string separator) => String.Join(separator, values);
    }
}

namespace Elvavex.Shop.Models
{
    public class Order
    {
        public int Id { get; set; }
        public string UUID { get; set; }
        public string Number { get; set; }
        public string Email { get; set; }
        public string Currency { get; set; }
        public decimal? PriceTotal { get; set; }
        public int PaymentId { get; set; }
        public string PaySystemCode { get; set; }
        public int PayState { get; set; }
        public string OrderStateUUID { get; set; }
        public string Repository { get; set; }
        public string OrderSite { get; set; }
        public Address Address { get; set; }
        public Address DeliveryAddress { get; set; }
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();
    }

    public class OrderItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public decimal? Amount { get; set; }
        public decimal? PriceTotal { get; set; }
    }

    public class Address
    {
        public int Id { get; set; }
    }
}

namespace Elvavex.Shop.Services
{
    public interface IPaymentService
    {
        Task NewOrder(Order objednavka, bool saveOrder);
        Task CheckOrderState(Order objednavka, bool saveOrder);
        Task<string> GetPayUrl(Order order);
        Task<RenderFragment> RenderPayment(Order objednavka);
        Task<IActionResult> CallAction(ControllerContext context, string actionName);
        bool AllowedForOrder(Order objednavka);
        int Priority { get; }
    }

    public class OrderService
    {
        /// <summary>
        /// Nastaví stav objednávky, provede změnu a pokud vrátí true a je požadováno uložení, uloží objednávku
        /// </summary>
        public async Task ChangeOrderStateAsync(Order order, string stateUUID, bool save, Func<Order, Task<bool>> change)
        {
            order.OrderStateUUID = stateUUID;
            if (await change(order) && save)
                using (var dbContext = RepositoryDbContext.Create(order.Repository ?? "base"))
                    dbContext.Save(order);
        }
    }
}

namespace Elvavex.Sites
{
    public class Site
    {
        public Site(string name)
        {
        }
    }
}

namespace Elvavex.Web.Models
{
    public class Page : Content
    {
        public Page(Site site, string path)
        {
            Path = path;
        }
    }
}

namespace Elvavex.Web.Helpers
{
    public static class PageHelper
    {
        /// <summary>
        /// Cesta stránky s veřejnými vlastnostmi parametrů v query stringu
        /// </summary>
        public static string GetPageUrl(Page page, Site site, object parameters) =>
            page.Path + QueryString.Create(parameters.GetType().GetProperties()
                .Select(it => new KeyValuePair<string, string>(it.Name, it.GetValue(parameters)?.ToString())));
    }

    public static class HttpRequestExtensions
    {
        public static T GetParam<T>(this HttpRequest request, string name, T defaultValue) =>
            request.Query.TryGetValue(name, out var value)
                ? (T)Convert.ChangeType(value.ToString(), typeof(T))
                : defaultValue;
    }
}
