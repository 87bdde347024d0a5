/*
 * Checks the dashboard's services, assemblers and repositories against one EntitiesModel, which
 * the constructor seeds with three employees, two categories and two products. xUnit builds a new
 * instance for each test, so every test starts from that seed and order IDs restart at 1. AddOrder
 * is how tests add orders: each gets the next ID and a single detail priced from its product, and
 * is saved at once, so the Ids arrays follow the order in which a test called it. Money figures in
 * the assertions are unit price times quantity, reduced by the discount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Assemblers;
using Telerik.SalesDashboard.Services.Dto;
using Telerik.SalesDashboard.Services.Repositories;
using Telerik.SalesDashboard.Services.Services;
using Xunit;

namespace SalesDashboard.Tests
{
    public class ServiceTests
    {
        private readonly EntitiesModel model = new EntitiesModel();
        private readonly Employee anne = new Employee { EmployeeID = 1, FirstName = "Anne", LastName = "Dodsworth", Country = "UK" };
        private readonly Employee bob = new Employee { EmployeeID = 2, FirstName = "Bob", LastName = "King", Country = "USA" };
        private readonly Category drinks = new Category { CategoryID = 1, CategoryName = "Drinks" };
        private readonly Category sweets = new Category { CategoryID = 2, CategoryName = "Sweets" };
        private readonly Product tea;
        private readonly Product cake;
        private readonly OrderService orders;
        private int nextOrderID = 1;

        public ServiceTests()
        {
            tea = new Product { ProductID = 1, ProductName = "Tea", Category = drinks, UnitPrice = 10 };
            cake = new Product { ProductID = 2, ProductName = "Cake", Category = sweets, UnitPrice = 4 };
            foreach (object entity in new object[] { anne, bob, drinks, sweets, tea, cake,
                new Employee { EmployeeID = 3, FirstName = "Carl", LastName = "Nobody", Country = "" } })
            {
                model.Add(entity);
            }
            orders = new OrderService(new OrderAssembler(), new OrderRepository(model));
        }

        private EmployeeDto Anne
        {
            get { return new EmployeeAssembler().Assemble(anne); }
        }

        private Order AddOrder(Employee employee, DateTime date, Product product, short quantity, double discount = 0, string country = "UK")
        {
            var order = new Order { OrderID = nextOrderID++, OrderDate = date, ShipCountry = country, Employee = employee };
            // OrderID copies the order's ID, so the detail's key is the order and product IDs, as
            // in OrderDetail:1,1 below. UnitPrice.Value throws if the product has no price.
            var detail = new OrderDetail { OrderID = order.OrderID, ProductID = product.ProductID, Order = order, Product = product, UnitPrice = product.UnitPrice.Value, Quantity = quantity, Discount = discount };
            order.OrderDetails.Add(detail);
            model.Add(order);
            model.Add(detail);
            // Saving here also stores anything a test added to the model before calling AddOrder,
            // such as the customer in GenericServicesReturnEveryEntityAsDto.
            model.SaveChanges();
            return order;
        }

        private static int[] Ids(List<OrderDto> list)
        {
            return list.Select(o => o.OrderID).ToArray();
        }

        [Fact]
        public void EmployeeServiceFindsEmployeesRegionsAndRepresentatives()
        {
            // No AddOrder runs in this test, so this commit stores the constructor's seed.
            model.SaveChanges();
            var service = new EmployeeService(new EmployeeAssembler(), new EmployeeRepository(model));

            EmployeeDto found = service.GetEmployeeByID(2);
            Assert.Equal("King", found.LastName);
            // DtoKey is the entity type's full name, a colon and the key.
            Assert.Equal("Telerik.SalesDashboard.DAL.Employee:2", found.DtoKey);
            // An unknown ID gives null, and an empty region list gives no representatives.
            Assert.Null(service.GetEmployeeByID(99));
            Assert.Equal(new[] { "UK", "USA" }, service.GetRegions());
            Assert.Equal(new[] { 1 }, service.GetRepresentatives(new List<string> { "UK" }).Select(e => e.EmployeeID));
            Assert.Empty(service.GetRepresentatives(new List<string>()));
        }

        [Fact]
        public void GenericServicesReturnEveryEntityAsDto()
        {
            model.Add(new Customer { CustomerID = "ALFKI", CompanyName = "Alfreds", Country = "Germany" });
            AddOrder(anne, new DateTime(2024, 1, 1), tea, 3, 0.5);

            Assert.Equal(new[] { "Drinks", "Sweets" }, new CategoryService(new CategoryAssembler(), new CategoryRepository(model)).GetAll().Select(c => c.CategoryName));
            Assert.Equal("Telerik.SalesDashboard.DAL.Customer:ALFKI", new CustomerService(new CustomerAssembler(), new CustomerRepository(model)).GetAll().Single().DtoKey);
            OrderDetailDto detail = new OrderDetailService(new OrderDetailAssembler(), new OrderDetailRepository(model)).GetAll().Single();
            // Key 1,1 is order 1 and product 1, the tea.
            Assert.Equal("Telerik.SalesDashboard.DAL.OrderDetail:1,1", detail.DtoKey);
            Assert.Equal(0.5, detail.Discount);
            Assert.Equal(1, orders.GetAll().Single().EmployeeID);
        }

        [Fact]
        public void ProductAssemblerAddsCategoryOnlyWhenSet()
        {
            var assembler = new ProductAssembler();

            Assert.Equal("Drinks", assembler.Assemble(tea).Category.CategoryName);
            Assert.Null(assembler.Assemble(new Product { ProductID = 7 }).Category);
            // The two-argument overload with a null first argument returns an object carrying the
            // DTO's ProductName.
            Assert.Equal("Tea", assembler.Assemble(null, assembler.Assemble(tea)).ProductName);
        }

        [Fact]
        public void DateRangesIncludeBothBounds()
        {
            AddOrder(anne, new DateTime(2024, 1, 31), tea, 1);
            AddOrder(anne, new DateTime(2024, 2, 1), tea, 1);
            AddOrder(bob, new DateTime(2024, 2, 29), tea, 1);
            AddOrder(anne, new DateTime(2024, 3, 1), tea, 1);
            // Orders get IDs 1 to 4 in the order added: Jan 31, Feb 1, Feb 29 (Bob) and Mar 1. The
            // range picks 2 and 3, so both bounds count. For Anne it picks only 2, whose one tea
            // at 10 gives the total of 10.
            DateTime start = new DateTime(2024, 2, 1), end = new DateTime(2024, 2, 29);

            Assert.Equal(new[] { 2, 3 }, Ids(orders.GetOrders(start, end)));
            Assert.Equal(new[] { 2 }, Ids(orders.GetOrdersByEmployee(Anne, start, end)));
            Assert.Equal(new[] { 1, 2, 4 }, Ids(orders.GetOrdersByEmployee(Anne)));
            Assert.Equal(10, orders.GetEmployeeTotalOrders(Anne, start, end));
        }

        [Fact]
        public void ProductAndCategoryFiltersKeepOrdersWithAMatchingDetail()
        {
            AddOrder(anne, new DateTime(2024, 1, 2), tea, 1);
            AddOrder(anne, new DateTime(2024, 1, 3), cake, 1);
            AddOrder(bob, new DateTime(2024, 1, 4), cake, 1);
            Order mixed = AddOrder(anne, new DateTime(2024, 1, 5), tea, 1);
            // Order 4 gets a second detail, for cake, after saving, so it matches the cake and
            // Sweets filters through that detail alone.
            mixed.OrderDetails.Add(new OrderDetail { Product = cake, UnitPrice = 4, Quantity = 1 });
            DateTime start = new DateTime(2024, 1, 1), end = new DateTime(2024, 1, 31);

            Assert.Equal(new[] { 2, 4 }, Ids(orders.GetOrdersByEmployee(Anne, new ProductAssembler().Assemble(cake), start, end)));
            Assert.Equal(new[] { 2, 4 }, Ids(orders.GetOrdersByEmployee(Anne, "Sweets", start, end)));
            // Ending the range on Jan 2 leaves only order 1, which has tea, so Sweets finds
            // nothing.
            Assert.Empty(orders.GetOrdersByEmployee(Anne, "Sweets", start, new DateTime(2024, 1, 2)));
        }

        [Fact]
        public void QuarterAndYearTotalsStartAtTheirFirstDay()
        {
            AddOrder(anne, new DateTime(2023, 12, 31), tea, 1);
            AddOrder(anne, new DateTime(2024, 1, 1), tea, 2);
            AddOrder(anne, new DateTime(2024, 3, 31), tea, 4);
            AddOrder(anne, new DateTime(2024, 4, 1), tea, 8);
            AddOrder(anne, new DateTime(2024, 5, 15), tea, 16);
            // Tea costs 10, so the amounts are 10, 20, 40, 80, 160 and 320.
            AddOrder(anne, new DateTime(2024, 5, 16), tea, 32);

            // The quarter of Mar 31 runs from Jan 1: 20 + 40 = 60, leaving out Dec 31. For May 15
            // it runs from Apr 1 and stops at May 15: 80 + 160 = 240, leaving out May 16.
            Assert.Equal(60, orders.GetEmployeeQuarterTotalOrders(Anne, new DateTime(2024, 3, 31)));
            Assert.Equal(240, orders.GetEmployeeQuarterTotalOrders(Anne, new DateTime(2024, 5, 15)));
            // The year up to May 15 adds 20 + 40 + 80 + 160 = 300.
            Assert.Equal(300, orders.GetEmployeeYearTotalOrders(Anne, new DateTime(2024, 5, 15)));
        }

        [Fact]
        public void TopCountriesAreCountedMostFirstAndCutAtTen()
        {
            for (int country = 1; country <= 12; country++)
            {
                for (int n = 0; n < country; n++)
                {
                    AddOrder(anne, new DateTime(2024, 1, 1), tea, 1, 0, "C" + country.ToString("00"));
                }
            }
            // Country Cn has n orders from Anne. Bob's extra order lifts C01 at most to two, still
            // below the tenth place's three.
            AddOrder(bob, new DateTime(2024, 1, 1), tea, 1, 0, "C01");

            List<OrderInfo> top = orders.GetTop10OrderCountries(1);
            Assert.Equal(10, top.Count);
            // Most first: C12 leads with 12 and C03 is tenth, so C02 and C01 are cut.
            Assert.Equal("C12", top[0].Country);
            Assert.Equal(12, top[0].OrderCount);
            Assert.Equal("C03", top[9].Country);
        }

        [Fact]
        public void PercentsAreSharesOfTheAmount()
        {
            // With no orders yet, the percent comes out as 0.
            Assert.Equal(0, orders.GetEmployeeTotalOrdersPercent(Anne));
            AddOrder(anne, new DateTime(2024, 1, 10), tea, 3, 0.5);
            AddOrder(bob, new DateTime(2024, 1, 20), tea, 1);
            AddOrder(bob, new DateTime(2024, 2, 20), cake, 10);

            // Anne's 3 teas at 10 with discount 0.5 give 15. Bob's tea gives 10 and his 10 cakes
            // at 4 give 40, so the total is 65 and her share is 15 / 65 * 100, compared to 9
            // decimal places.
            Assert.Equal(15.0 / 65 * 100, orders.GetEmployeeTotalOrdersPercent(Anne), 9);
            var shares = orders.GetEmployeeTotalOrdersPercent(Anne, new DateTime(2024, 1, 15), new DateTime(2024, 2, 20));
            Assert.Equal(new[] { "Drinks", "Sweets" }, shares.Keys);
            // Inner keys are the first day of each month the range touches, even though the range
            // starts on Jan 15.
            Assert.Equal(new[] { new DateTime(2024, 1, 1), new DateTime(2024, 2, 1) }, shares["Drinks"].Keys);
            // Anne's Jan 10 order falls outside the range, so Bob's Jan 20 tea and Feb 20 cakes
            // make up all of January's drinks and February's sweets, and Anne's share of each is
            // 0.
            Assert.Equal(0, shares["Drinks"][new DateTime(2024, 1, 1)]);
            Assert.Equal(0, shares["Sweets"][new DateTime(2024, 2, 1)]);
            // From Jan 1 to Jan 10 only Anne's order remains, so she holds all of it.
            Assert.Equal(100, orders.GetEmployeeTotalOrdersPercent(Anne, new DateTime(2024, 1, 1), new DateTime(2024, 1, 10))["Drinks"][new DateTime(2024, 1, 1)]);
        }

        [Fact]
        public void EmployeesTotalsNameEveryEmployee()
        {
            AddOrder(anne, new DateTime(2024, 1, 10), tea, 3);

            var totals = orders.GetEmployeesTotalOrders(new DateTime(2024, 1, 1), new DateTime(2024, 1, 31));
            // Keys are first and last name joined by a space; Bob has no orders yet still gets a
            // key with 0.
            Assert.Equal(30, totals["Anne Dodsworth"]);
            Assert.Equal(0, totals["Bob King"]);
        }

        [Fact]
        public void NullEmployeeGivesEmptyAnswers()
        {
            AddOrder(anne, new DateTime(2024, 1, 10), tea, 3);
            DateTime start = new DateTime(2024, 1, 1), end = new DateTime(2024, 12, 31);

            // A null employee gives empty lists, empty shares or 0 from every call here, and a
            // null product does the same for a real employee.
            Assert.Empty(orders.GetOrdersByEmployee(null));
            Assert.Empty(orders.GetOrdersByEmployee(null, start, end));
            Assert.Empty(orders.GetOrdersByEmployee(null, new ProductAssembler().Assemble(tea), start, end));
            Assert.Empty(orders.GetOrdersByEmployee(Anne, (ProductDto)null, start, end));
            Assert.Empty(orders.GetOrdersByEmployee(null, "Drinks", start, end));
            Assert.Empty(orders.GetEmployeeTotalOrdersPercent(null, start, end));
            Assert.Equal(0, orders.GetEmployeeTotalOrdersPercent(null));
            Assert.Equal(0, orders.GetEmployeeTotalOrders(null, start, end));
            Assert.Equal(0, orders.GetEmployeeQuarterTotalOrders(null, end));
            Assert.Equal(0, orders.GetEmployeeYearTotalOrders(null, end));
        }
    }
}
