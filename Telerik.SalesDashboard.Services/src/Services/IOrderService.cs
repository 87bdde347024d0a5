/*
 * Order service contract with IOrderRepository's query names, but it takes employees and products
 * as DTOs and hands back orders as OrderDto.
 */
using System;
using System.Collections.Generic;
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;

namespace Telerik.SalesDashboard.Services.Services
{
    public interface IOrderService : IService<OrderDto, Order>
    {
        List<OrderDto> GetOrders(DateTime startDate, DateTime endDate);

        List<OrderDto> GetOrdersByEmployee(EmployeeDto emp);

        List<OrderDto> GetOrdersByEmployee(EmployeeDto emp, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Takes the product as a ProductDto, where the repository overload takes a productID
        /// placed before the employee.
        /// </summary>
        List<OrderDto> GetOrdersByEmployee(EmployeeDto emp, ProductDto product, DateTime startDate, DateTime endDate);

        List<OrderDto> GetOrdersByEmployee(EmployeeDto emp, string categoryName, DateTime startDate, DateTime endDate);

        /// <summary>
        /// The only query here that names its employee by a plain ID rather than an EmployeeDto.
        /// </summary>
        List<OrderInfo> GetTop10OrderCountries(int employeeID);

        double GetEmployeeTotalOrdersPercent(EmployeeDto emp);

        /// <summary>
        /// The employee comes first here, while the repository overload puts it last.
        /// </summary>
        Dictionary<string, Dictionary<DateTime, double>> GetEmployeeTotalOrdersPercent(EmployeeDto emp, DateTime startDate, DateTime endDate);

        double GetEmployeeTotalOrders(EmployeeDto emp, DateTime startDate, DateTime endDate);

        double GetEmployeeQuarterTotalOrders(EmployeeDto emp, DateTime endDate);

        double GetEmployeeYearTotalOrders(EmployeeDto emp, DateTime endDate);

        Dictionary<string, double> GetEmployeesTotalOrders(DateTime startDate, DateTime endDate);
    }
}
