namespace Telerik.SalesDashboard.Services.Dto
{
    /// <summary>
    /// Data Transfer Object of Employee; DtoKey is the entity's converted object key.
    /// </summary>
    public class EmployeeDto
    {
        public string DtoKey { get; set; }

        public int EmployeeID { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Country { get; set; }
    }
}
