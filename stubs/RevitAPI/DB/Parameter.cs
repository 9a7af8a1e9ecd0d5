// Stand-in for Revit's API (Revit is not on this machine): a named value held by an element.
namespace Autodesk.Revit.DB
{
    public partial class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public partial class Parameter
    {
        private object _value;

        public Parameter(string name, StorageType storageType, object value = null, bool isReadOnly = false)
        {
            Definition = new Definition(name);
            StorageType = storageType;
            _value = value;
            IsReadOnly = isReadOnly;
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => _value != null;

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        private bool Store(StorageType type, object value)
        {
            // Needs no open transaction here; Revit throws when a parameter is set outside one.
            if (IsReadOnly)
                throw new Exceptions.InvalidOperationException("O parâmetro é somente leitura.");
            if (type != StorageType && !(type == StorageType.Integer && StorageType == StorageType.Double))
                return false;
            _value = StorageType == StorageType.Double && value is int i ? (double)i : value;
            return true;
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>
    /// Derives from the System type here; Revit's derives from its own ApplicationException, which
    /// a System.InvalidOperationException catch misses.
    /// </summary>
    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class OperationCanceledException : System.OperationCanceledException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
