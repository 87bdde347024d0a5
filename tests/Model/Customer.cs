/*
 * Sample persistent model that the enhancer tests work on. Customer's id and version are named as
 * the identity and version fields, notes is kept out of the default fetch group, and visits is
 * transient. Its fields are reached through properties, through a direct write from
 * CustomerEditor, and through a write inside a struct field. CustomerMapping restates the same
 * mapping as a fluent source, so a test can pick either one, or both to get the duplicate error.
 */
using System.Collections.Generic;
using Telerik.OpenAccess;
using Telerik.OpenAccess.Metadata;
using Telerik.OpenAccess.Metadata.Fluent;

namespace Model
{
    public struct Address
    {
        public string City;
    }

    [Persistent(IdentityField = "id", VersionField = "version")]
    public class Customer
    {
        private int id;
        private int version;
        internal string name;
        private Address address;
        /// <summary>
        /// Matches LoadBehavior.Lazy on notes in CustomerMapping.
        /// </summary>
        [DefaultFetchGroup(false)]
        private string notes;
        [Transient]
        private int visits;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Notes
        {
            get { return notes; }
        }

        public int Visits
        {
            get { return visits; }
            set { visits = value; }
        }

        public void Move(string city)
        {
            // Writes City inside the stored struct field in place, with no copy in a local.
            address.City = city;
        }
    }

    [Persistent]
    public class PreferredCustomer : Customer
    {
        private int discount;

        public int Discount
        {
            get { return discount; }
            set { discount = value; }
        }
    }

    public static class CustomerEditor
    {
        public static void Rename(Customer customer, string name)
        {
            // Writes the internal field from another class, bypassing the Name setter.
            customer.name = name;
        }
    }

    /// <summary>
    /// The same mapping as the attributes give, as a fluent source.
    /// </summary>
    public class CustomerMapping : FluentMetadataSource
    {
        protected override IList<MetaPersistentType> PrepareMapping()
        {
            MetaPersistentType customer = new MetaPersistentType { FullName = typeof(Customer).FullName };
            customer.Members.Add(new MetaPrimitiveMember { Name = "id", IsIdentity = true });
            customer.Members.Add(new MetaPrimitiveMember { Name = "version", IsVersion = true });
            customer.Members.Add(new MetaPrimitiveMember { Name = "name" });
            customer.Members.Add(new MetaPrimitiveMember { Name = "address" });
            customer.Members.Add(new MetaPrimitiveMember { Name = "notes", LoadingBehavior = LoadBehavior.Lazy });
            // Lists only the field that PreferredCustomer declares itself.
            MetaPersistentType preferred = new MetaPersistentType { FullName = typeof(PreferredCustomer).FullName };
            preferred.Members.Add(new MetaPrimitiveMember { Name = "discount" });
            return new List<MetaPersistentType> { customer, preferred };
        }
    }
}
