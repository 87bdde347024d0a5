using System;

namespace Telerik.SalesDashboard.Services.Dto
{
    /// <summary>
    /// Data Transfer Object of Order; DtoKey is the entity's converted object key.
    /// </summary>
    public class OrderDto
    {
        public string DtoKey { get; set; }

        public int OrderID { get; set; }

        public DateTime? OrderDate { get; set; }

        public string ShipCountry { get; set; }

        public int? EmployeeID { get; set; }
    }
}
