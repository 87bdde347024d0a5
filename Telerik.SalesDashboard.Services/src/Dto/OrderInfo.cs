namespace Telerik.SalesDashboard.Services.Dto
{
    /// <summary>
    /// A ship country and the number of orders shipped there.
    /// </summary>
    public class OrderInfo
    {
        public string Country { get; set; }

        public int OrderCount { get; set; }
    }
}
