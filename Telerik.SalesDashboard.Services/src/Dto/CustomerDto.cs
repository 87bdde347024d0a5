namespace Telerik.SalesDashboard.Services.Dto
{
    /// <summary>
    /// Data Transfer Object of Customer; DtoKey is the entity's converted object key.
    /// </summary>
    public class CustomerDto
    {
        public string DtoKey { get; set; }

        public string CustomerID { get; set; }

        public string CompanyName { get; set; }

        public string Country { get; set; }
    }
}
