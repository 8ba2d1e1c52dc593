/*
 * Defines a customer whose public properties read and write internal fields on a DataObject base;
 * Customer adds the ICustomer marker, so one customer can be another's referrer.
 */
using ALBELOR.Data;

namespace Shop.Model;

public interface ICustomer { }

public class CustomerData : DataObject
{
    internal string _Name = "";
    internal DateTime _Since;
    internal decimal _Balance;
    internal ICustomer? _Referrer;

    public string Name { get => _Name; set => _Name = value; }
    public DateTime Since { get => _Since; set => _Since = value; }
    public decimal Balance { get => _Balance; set => _Balance = value; }
    public ICustomer? Referrer { get => _Referrer; set => _Referrer = value; }
}

public class Customer : CustomerData, ICustomer { }
