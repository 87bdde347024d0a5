using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;

namespace Telerik.SalesDashboard.Services.Repositories
{
    /// <summary>
    /// Order queries. An order's amount is the sum over its details of
    /// UnitPrice x Quantity x (1 - Discount); a date range [start, end] includes both bounds.
    /// </summary>
    public class OrderRepository : Repository<Order>, IOrderRepository
    {
        public OrderRepository(IEntitiesModelUnitOfWork unitOfWork)
            : base(unitOfWork) { }

        /// <summary>
        /// The orders whose order date lies in [startDate, endDate].
        /// </summary>
        public List<Order> GetOrders(DateTime startDate, DateTime endDate)
        {
            return InRange(this.GetAll(), startDate, endDate).ToList();
        }

        /// <summary>
        /// The employee's orders.
        /// </summary>
        public List<Order> GetOrdersByEmployee(int employeeID)
        {
            return OfEmployee(employeeID).ToList();
        }

        /// <summary>
        /// The employee's orders whose order date lies in [startDate, endDate].
        /// </summary>
        public List<Order> GetOrdersByEmployee(int employeeID, DateTime startDate, DateTime endDate)
        {
            return InRange(OfEmployee(employeeID), startDate, endDate).ToList();
        }

        /// <summary>
        /// The employee's orders in [startDate, endDate] that have a detail for the product.
        /// </summary>
        public List<Order> GetOrdersByEmployee(int productID, int employeeID, DateTime startDate, DateTime endDate)
        {
            return InRange(OfEmployee(employeeID), startDate, endDate)
                .Where(o => o.OrderDetails.Any(d => d.Product != null && d.Product.ProductID == productID))
                .ToList();
        }

        /// <summary>
        /// The employee's orders in [startDate, endDate] that have a detail whose product's category
        /// has the given name.
        /// </summary>
        public List<Order> GetOrdersByEmployee(int employeeID, string categoryName, DateTime startDate, DateTime endDate)
        {
            return InRange(OfEmployee(employeeID), startDate, endDate)
                .Where(o => o.OrderDetails.Any(d => CategoryName(d) == categoryName))
                .ToList();
        }

        /// <summary>
        /// The employee's ship countries by number of orders, most first (equal counts by country
        /// name), at most ten.
        /// </summary>
        public List<OrderInfo> GetTop10OrderCountries(int employeeID)
        {
            return OfEmployee(employeeID)
                .GroupBy(o => o.ShipCountry)
                .Select(g => new OrderInfo { Country = g.Key, OrderCount = g.Count() })
                .OrderByDescending(i => i.OrderCount)
                .ThenBy(i => i.Country)
                .Take(10)
                .ToList();
        }

        /// <summary>
        /// The employee's share, in percent, of the amount of all orders; 0 when there are none.
        /// </summary>
        public double GetEmployeeTotalOrdersPercent(int employeeID)
        {
            return Percent(OfEmployee(employeeID).Sum(o => Amount(o)), this.GetAll().AsEnumerable().Sum(o => Amount(o)));
        }

        /// <summary>
        /// For each category name, for each month of [startDate, endDate] keyed by its first day,
        /// the employee's share in percent of the amount of that category's details in the orders
        /// of that month (0 when the category sold nothing then).
        /// </summary>
        public Dictionary<string, Dictionary<DateTime, double>> GetEmployeeTotalOrdersPercent(DateTime startDate, DateTime endDate, int employeeID)
        {
            List<Order> orders = GetOrders(startDate, endDate);
            var result = new Dictionary<string, Dictionary<DateTime, double>>();
            foreach (string categoryName in this.UnitOfWork.GetAll<Category>().Select(c => c.CategoryName).Distinct())
            {
                var months = new Dictionary<DateTime, double>();
                for (DateTime month = new DateTime(startDate.Year, startDate.Month, 1); month <= endDate; month = month.AddMonths(1))
                {
                    var monthOrders = orders
                        .Where(o => o.OrderDate.Value.Year == month.Year && o.OrderDate.Value.Month == month.Month)
                        .ToList();
                    months[month] = Percent(
                        monthOrders.Where(o => IsOf(o, employeeID)).Sum(o => Amount(o, categoryName)),
                        monthOrders.Sum(o => Amount(o, categoryName)));
                }
                result[categoryName] = months;
            }
            return result;
        }

        /// <summary>
        /// The amount of the employee's orders in [startDate, endDate].
        /// </summary>
        public double GetEmployeeTotalOrders(int employeeID, DateTime startDate, DateTime endDate)
        {
            return GetOrdersByEmployee(employeeID, startDate, endDate).Sum(o => Amount(o));
        }

        /// <summary>
        /// The amount of the employee's orders from the first day of endDate's calendar quarter to
        /// endDate.
        /// </summary>
        public double GetEmployeeQuarterTotalOrders(int employeeID, DateTime endDate)
        {
            DateTime quarterStart = new DateTime(endDate.Year, (endDate.Month - 1) / 3 * 3 + 1, 1);
            return GetEmployeeTotalOrders(employeeID, quarterStart, endDate);
        }

        /// <summary>
        /// The amount of the employee's orders from 1 January of endDate's year to endDate.
        /// </summary>
        public double GetEmployeeYearTotalOrders(int employeeID, DateTime endDate)
        {
            return GetEmployeeTotalOrders(employeeID, new DateTime(endDate.Year, 1, 1), endDate);
        }

        /// <summary>
        /// Each employee's full name ("First Last") mapped to the amount of their orders in
        /// [startDate, endDate].
        /// </summary>
        public Dictionary<string, double> GetEmployeesTotalOrders(DateTime startDate, DateTime endDate)
        {
            var result = new Dictionary<string, double>();
            foreach (Employee employee in this.UnitOfWork.GetAll<Employee>())
            {
                result[employee.FirstName + " " + employee.LastName] = GetEmployeeTotalOrders(employee.EmployeeID, startDate, endDate);
            }
            return result;
        }

        private IEnumerable<Order> OfEmployee(int employeeID)
        {
            return this.GetAll().AsEnumerable().Where(o => IsOf(o, employeeID));
        }

        private static bool IsOf(Order order, int employeeID)
        {
            return order.Employee != null && order.Employee.EmployeeID == employeeID;
        }

        private static IEnumerable<Order> InRange(IEnumerable<Order> orders, DateTime startDate, DateTime endDate)
        {
            return orders.Where(o => o.OrderDate >= startDate && o.OrderDate <= endDate);
        }

        private static string CategoryName(OrderDetail detail)
        {
            return detail.Product == null || detail.Product.Category == null ? null : detail.Product.Category.CategoryName;
        }

        private static double Amount(Order order)
        {
            return order.OrderDetails.Sum(d => Amount(d));
        }

        /// <summary>
        /// The amount of the order's details whose product is of the named category.
        /// </summary>
        private static double Amount(Order order, string categoryName)
        {
            return order.OrderDetails
                .Where(d => CategoryName(d) == categoryName)
                .Sum(d => Amount(d));
        }

        private static double Amount(OrderDetail detail)
        {
            return (double)detail.UnitPrice * detail.Quantity * (1 - detail.Discount);
        }

        private static double Percent(double part, double whole)
        {
            return whole == 0 ? 0 : part / whole * 100;
        }
    }
}
