namespace Telerik.SalesDashboard.Services.Dto
{
    /// <summary>
    /// Data Transfer Object of OrderDetail; DtoKey is the entity's converted object key.
    /// </summary>
    public class OrderDetailDto
    {
        public string DtoKey { get; set; }

        public int OrderID { get; set; }

        public int ProductID { get; set; }

        public decimal UnitPrice { get; set; }

        public short Quantity { get; set; }

        public double Discount { get; set; }
    }
}
