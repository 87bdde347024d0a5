/*
 * Turns order queries into DTO lists and sales figures for employees. Each query goes to the order
 * repository, reached by casting the base Repository to IOrderRepository, and each entity sequence
 * it returns is passed through the assembler and copied into a new List. Methods taking an
 * EmployeeDto or ProductDto check for null first and return an empty list, an empty dictionary or
 * 0 without calling the repository. Methods taking only dates or an ID pass straight through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;
using Telerik.SalesDashboard.Services.Assemblers;
using Telerik.SalesDashboard.Services.Repositories;
using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.Services.Services
{
    public class OrderService : Service<OrderDto, Order>, IOrderService
    {

        #region Properties

        public IOrderRepository OrderRepository
        {
            get
            {
                // The as cast gives null rather than an exception if Repository is not an
                // IOrderRepository.
                return this.Repository as IOrderRepository;
            }
        }

        #endregion

        #region Methods

        public List<OrderDto> GetOrders(DateTime startDate, DateTime endDate)
        {
            // ToList materializes the assembled sequence into a new list on every call.
            return this.Assembler.Assemble(
                this.OrderRepository.GetOrders(startDate, endDate)).ToList();
        }

        public List<OrderDto> GetOrdersByEmployee(EmployeeDto emp)
        {
            if (emp == null)
            {
                // A null employee gives an empty list instead of a repository call.
                return new List<OrderDto>();
            }

            return this.Assembler.Assemble(
                this.OrderRepository.GetOrdersByEmployee(emp.EmployeeID)).ToList();
        }

        public List<OrderDto> GetOrdersByEmployee(EmployeeDto emp, DateTime startDate, DateTime endDate)
        {
            if (emp == null)
            {
                return new List<OrderDto>();
            }

            return this.Assembler.Assemble(
                this.OrderRepository.GetOrdersByEmployee(emp.EmployeeID,startDate,endDate)).ToList();
        }

        public List<OrderDto> GetOrdersByEmployee(EmployeeDto emp, ProductDto product, DateTime startDate, DateTime endDate)
        {
            // Either argument being null ends the query with an empty list; otherwise the product
            // ID goes to the repository first, before the employee ID.
            if (product == null || emp == null)
            {
                return new List<OrderDto>();
            }

            return this.Assembler.Assemble(
                this.OrderRepository.GetOrdersByEmployee(product.ProductID,emp.EmployeeID,startDate,endDate)).ToList();
        }

        public List<OrderDto> GetOrdersByEmployee(EmployeeDto emp, string categoryName, DateTime startDate, DateTime endDate)
        {
            if (emp == null)
            {
                return new List<OrderDto>();
            }

            // categoryName is not checked here; it reaches the repository as given, null included.
            return this.Assembler.Assemble(
                this.OrderRepository.GetOrdersByEmployee(emp.EmployeeID, categoryName, startDate, endDate)).ToList();
        }


        public List<OrderInfo> GetTop10OrderCountries(int employeeID)
        {
            // There is no guard here: the ID is passed as is, and the repository's OrderInfo list
            // is returned without any assembling.
            return this.OrderRepository.GetTop10OrderCountries(employeeID);
        }

        public double GetEmployeeTotalOrdersPercent(EmployeeDto emp)
        {
            if (emp == null)
            {
                // For a null employee, 0 is returned without touching the repository.
                return 0;
            }

            return this.OrderRepository.GetEmployeeTotalOrdersPercent(emp.EmployeeID);
        }

        /// <summary>
        /// Gets the employee orders percent for a specified period.
        /// </summary>
        /// <param name="emp">The representative.</param>
        /// <param name="startDate">The start date of the period.</param>
        /// <param name="endDate">The end date of the period.</param>
        public Dictionary<string, Dictionary<DateTime, double>> GetEmployeeTotalOrdersPercent(EmployeeDto emp, DateTime startDate, DateTime endDate)
        {
            if (emp == null)
            {
                return new Dictionary<string, Dictionary<DateTime, double>>();
            }

            // This repository overload takes the dates before the employee ID, unlike the other
            // employee total calls, which lead with the ID.
            return this.OrderRepository.GetEmployeeTotalOrdersPercent(startDate,endDate,emp.EmployeeID);
        }

        public double GetEmployeeTotalOrders(EmployeeDto emp, DateTime startDate, DateTime endDate)
        {
            if (emp == null)
            {
                return 0;
            }

            return this.OrderRepository.GetEmployeeTotalOrders(emp.EmployeeID, startDate, endDate);
        }
        public double GetEmployeeQuarterTotalOrders(EmployeeDto emp, DateTime endDate)
        {
            if (emp == null)
            {
                return 0;
            }

            return this.OrderRepository.GetEmployeeQuarterTotalOrders(emp.EmployeeID, endDate);
        }

        public double GetEmployeeYearTotalOrders(EmployeeDto emp, DateTime endDate)
        {
            if (emp == null)
            {
                return 0;
            }

            return this.OrderRepository.GetEmployeeYearTotalOrders(emp.EmployeeID, endDate);
        }

        public Dictionary<string, double> GetEmployeesTotalOrders(DateTime startDate, DateTime endDate)
        {
            // The repository's string-keyed dictionary is returned as is, with no null guard since
            // no DTO is involved.
            return this.OrderRepository.GetEmployeesTotalOrders(startDate, endDate);
        }
        #endregion

        public OrderService(IOrderAssembler assembler, IOrderRepository repository)
            : base(assembler, repository) { }
    }
}
