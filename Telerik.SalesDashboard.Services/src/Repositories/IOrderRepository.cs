/*
 * Query contract for orders: order lists filtered by employee, date range, product or category,
 * plus amounts and percentage shares derived from order details.
 */
using System;
using System.Collections.Generic;
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;

namespace Telerik.SalesDashboard.Services.Repositories
{
    /// <summary>
    /// Order queries; their meanings are given on OrderRepository.
    /// </summary>
    public interface IOrderRepository : IRepository<Order>
    {
        List<Order> GetOrders(DateTime startDate, DateTime endDate);

        List<Order> GetOrdersByEmployee(int employeeID);

        List<Order> GetOrdersByEmployee(int employeeID, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Takes productID before employeeID, unlike the category overload, which takes employeeID
        /// first.
        /// </summary>
        List<Order> GetOrdersByEmployee(int productID, int employeeID, DateTime startDate, DateTime endDate);

        List<Order> GetOrdersByEmployee(int employeeID, string categoryName, DateTime startDate, DateTime endDate);

        List<OrderInfo> GetTop10OrderCountries(int employeeID);

        double GetEmployeeTotalOrdersPercent(int employeeID);

        /// <summary>
        /// Keyed by category name, then by the first day of each month in the range.
        /// </summary>
        Dictionary<string, Dictionary<DateTime, double>> GetEmployeeTotalOrdersPercent(DateTime startDate, DateTime endDate, int employeeID);

        double GetEmployeeTotalOrders(int employeeID, DateTime startDate, DateTime endDate);

        /// <summary>
        /// The range starts on the first day of endDate's calendar quarter.
        /// </summary>
        double GetEmployeeQuarterTotalOrders(int employeeID, DateTime endDate);

        double GetEmployeeYearTotalOrders(int employeeID, DateTime endDate);

        Dictionary<string, double> GetEmployeesTotalOrders(DateTime startDate, DateTime endDate);
    }
}
