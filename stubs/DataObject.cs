// Stand-in for ALBELOR.Data.DataObject, the base class that a caller's model assembly brings.
// It holds only the members that the generated code calls; it is here for the example and tests.
namespace ALBELOR.Data;

public class DataObject
{
    public int _Id;
    public int _ALBELORVersion;
}
