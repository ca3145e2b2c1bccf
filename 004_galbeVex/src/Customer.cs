/*
 * Pairs a customer name with an authentication key; both can also be set one at a time after the
 * parameterless constructor.
 */
namespace galbeVex
{
    public class Customer
    {
        public string Name { get; set; }
        public string AuthKey { get; set; }

        public Customer() { }
        public Customer(string name, string authKey)
        {
            Name = name;
            AuthKey = authKey;
        }
    }
}
