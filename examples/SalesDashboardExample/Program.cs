/*
 * Builds a small sales model of two employees, two categories with one product each, two customers
 * and four single-line orders, and saves it before any query runs. It then wires one repository,
 * assembler and service per entity type and prints each query's result. Every repository shares
 * the one model as its unit of work, so all services see the same data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Assemblers;
using Telerik.SalesDashboard.Services.Dto;
using Telerik.SalesDashboard.Services.Repositories;
using Telerik.SalesDashboard.Services.Services;

namespace SalesDashboardExample
{
    /// <summary>
    /// Fills the in-memory data context, joins repositories, assemblers and services as their host
    /// would, and prints what each service call returns.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // EntitiesModel is also the IEntitiesModelUnitOfWork that every repository below
            // takes.
            var model = new EntitiesModel();
            var nancy = new Employee { EmployeeID = 1, FirstName = "Nancy", LastName = "Davolio", Country = "USA" };
            var steven = new Employee { EmployeeID = 2, FirstName = "Steven", LastName = "Buchanan", Country = "UK" };
            var beverages = new Category { CategoryID = 1, CategoryName = "Beverages" };
            var condiments = new Category { CategoryID = 2, CategoryName = "Condiments" };
            // Each product links its Category object, which OrderRepository's category filters
            // read; CategoryID alone would not place it in a category there.
            var chai = new Product { ProductID = 1, ProductName = "Chai", CategoryID = 1, Category = beverages, UnitPrice = 18 };
            var syrup = new Product { ProductID = 2, ProductName = "Aniseed Syrup", CategoryID = 2, Category = condiments, UnitPrice = 10 };
            foreach (object entity in new object[] { nancy, steven, beverages, condiments, chai, syrup,
                new Customer { CustomerID = "ALFKI", CompanyName = "Alfreds Futterkiste", Country = "Germany" },
                new Customer { CustomerID = "AROUT", CompanyName = "Around the Horn", Country = "UK" } })
            {
                model.Add(entity);
            }
            // By OrderRepository's formula the amounts are 10 x 18 = 180, 5 x 10 x (1 - 0.1) = 45,
            // 2 x 18 = 36 and 20 x 18 = 360, so Nancy's three orders total 261.
            AddOrder(model, 10248, new DateTime(2024, 1, 15), "Germany", nancy, chai, 10, 0);
            AddOrder(model, 10249, new DateTime(2024, 2, 3), "Germany", nancy, syrup, 5, 0.1);
            AddOrder(model, 10250, new DateTime(2024, 2, 20), "France", nancy, chai, 2, 0);
            AddOrder(model, 10251, new DateTime(2024, 2, 21), "UK", steven, chai, 20, 0);
            model.SaveChanges();

            var employees = new EmployeeService(new EmployeeAssembler(), new EmployeeRepository(model));
            var orders = new OrderService(new OrderAssembler(), new OrderRepository(model));
            var categories = new CategoryService(new CategoryAssembler(), new CategoryRepository(model));
            var customers = new CustomerService(new CustomerAssembler(), new CustomerRepository(model));
            var details = new OrderDetailService(new OrderDetailAssembler(), new OrderDetailRepository(model));
            // Both bounds are included but compared to the exact time, so an order later on 29
            // February than midnight would fall outside; all four orders here are in range.
            DateTime start = new DateTime(2024, 1, 1), end = new DateTime(2024, 2, 29);

            EmployeeDto emp = employees.GetEmployeeByID(1);
            ProductDto product = new ProductAssembler().Assemble(chai);
            Console.WriteLine("Regions: " + string.Join(", ", employees.GetRegions()));
            Console.WriteLine("Representatives in UK: " + string.Join(", ", employees.GetRepresentatives(new List<string> { "UK" }).Select(e => e.FirstName + " " + e.LastName)));
            Console.WriteLine("Employee 1: " + emp.FirstName + " " + emp.LastName + " (" + emp.DtoKey + ")");
            Console.WriteLine("Categories: " + string.Join(", ", categories.GetAll().Select(c => c.CategoryName)));
            Console.WriteLine("Customers: " + string.Join(", ", customers.GetAll().Select(c => c.CompanyName)));
            Console.WriteLine("Order details: " + details.GetAll().Count);
            Console.WriteLine("Product: " + product.ProductName + " in " + product.Category.CategoryName);
            Console.WriteLine("Orders in range: " + Ids(orders.GetOrders(start, end)));
            Console.WriteLine("Orders of Nancy: " + Ids(orders.GetOrdersByEmployee(emp)));
            // With OrderRepository's filters, Nancy's February orders are 10249 and 10250, those
            // with Chai are 10248 and 10250, and the Condiments one is 10249.
            Console.WriteLine("Orders of Nancy in February: " + Ids(orders.GetOrdersByEmployee(emp, new DateTime(2024, 2, 1), end)));
            Console.WriteLine("Orders of Nancy with Chai: " + Ids(orders.GetOrdersByEmployee(emp, product, start, end)));
            Console.WriteLine("Orders of Nancy with Condiments: " + Ids(orders.GetOrdersByEmployee(emp, "Condiments", start, end)));
            Console.WriteLine("Orders of no employee: " + Ids(orders.GetOrdersByEmployee(null)));
            // Nancy ships twice to Germany and once to France, so the counts sort Germany first.
            Console.WriteLine("Top countries of Nancy: " + string.Join(", ", orders.GetTop10OrderCountries(1).Select(i => i.Country + "=" + i.OrderCount)));
            // By the repository's formula her share is 261 of 621, about 42.03 percent.
            Console.WriteLine("Nancy's share of all orders: " + orders.GetEmployeeTotalOrdersPercent(emp).ToString("0.00") + " %");
            // For Beverages, January is 180 of 180, 100 percent, and February 36 of 396, 9.09
            // percent; for Condiments, January sold nothing, giving 0, and February is 45 of 45.
            foreach (var category in orders.GetEmployeeTotalOrdersPercent(emp, start, end))
            {
                Console.WriteLine("Nancy's share of " + category.Key + ": " + string.Join(", ", category.Value.Select(m => m.Key.ToString("yyyy-MM") + "=" + m.Value.ToString("0.00") + " %")));
            }
            Console.WriteLine("Nancy's orders in range: " + orders.GetEmployeeTotalOrders(emp, start, end));
            // The quarter starts at month (2 - 1) / 3 * 3 + 1 = 1, so the range is 1 January to 20
            // February; order 10250, dated 20 February at midnight, still counts, giving 261.
            Console.WriteLine("Nancy's quarter to 2024-02-20: " + orders.GetEmployeeQuarterTotalOrders(emp, new DateTime(2024, 2, 20)));
            Console.WriteLine("Nancy's year to 2024-02-29: " + orders.GetEmployeeYearTotalOrders(emp, end));
            // Keys are "First Last" names; by the repository's formula Nancy Davolio gets 261 and
            // Steven Buchanan 360.
            Console.WriteLine("Totals: " + string.Join(", ", orders.GetEmployeesTotalOrders(start, end).Select(t => t.Key + "=" + t.Value)));
        }

        /// <summary>
        /// Links the detail both ways, because the repository sums amounts through
        /// order.OrderDetails and matches products through detail.Product; the order and its detail
        /// are each added to the model.
        /// </summary>
        private static void AddOrder(EntitiesModel model, int id, DateTime date, string country, Employee employee, Product product, short quantity, double discount)
        {
            var order = new Order { OrderID = id, OrderDate = date, ShipCountry = country, Employee = employee };
            // The product must have a UnitPrice, since .Value is read; both products here set one.
            var detail = new OrderDetail { OrderID = id, ProductID = product.ProductID, Order = order, Product = product, UnitPrice = product.UnitPrice.Value, Quantity = quantity, Discount = discount };
            order.OrderDetails.Add(detail);
            model.Add(order);
            model.Add(detail);
        }

        private static string Ids(List<OrderDto> orders)
        {
            return orders.Count == 0 ? "(none)" : string.Join(", ", orders.Select(o => o.OrderID));
        }
    }
}
