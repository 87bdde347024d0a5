namespace Telerik.SalesDashboard.Services.Dto
{
    /// <summary>
    /// Data Transfer Object of Category; DtoKey is the entity's converted object key.
    /// </summary>
    public class CategoryDto
    {
        public string DtoKey { get; set; }

        public int CategoryID { get; set; }

        public string CategoryName { get; set; }

        public string Description { get; set; }
    }
}
