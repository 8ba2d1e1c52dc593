/*
 * Holds customers in a dictionary keyed by integer id and lists its values.
 */
namespace Shop.Model;

public class Workspace
{
    public Dictionary<int, Customer> CustomerMapper { get; } = new();

    public IEnumerable<Customer> CustomerList() => CustomerMapper.Values;
}
