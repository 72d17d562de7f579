// Stand-in for the ACadSharp package: extended data (XData, group codes 1000-1071).
using System.Collections;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.XData
{
    public class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
    {
        private readonly List<KeyValuePair<AppId, ExtendedData>> _items = new();

        /// <summary>
        /// The stub keeps entries in a list, so adding the same AppId twice keeps both entries,
        /// whereas ACadSharp stores them in a dictionary keyed by AppId and throws on a duplicate.
        /// </summary>
        public void Add(AppId app, IEnumerable<ExtendedDataRecord> records)
        {
            var data = new ExtendedData();
            data.Records.AddRange(records);
            _items.Add(new KeyValuePair<AppId, ExtendedData>(app, data));
        }

        public void Clear() => _items.Clear();

        internal int Count => _items.Count;

        internal ExtendedDataDictionary Copy()
        {
            var copy = new ExtendedDataDictionary();
            foreach (var kv in _items) copy.Add(kv.Key, kv.Value.Records);
            return copy;
        }

        public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class ExtendedData
    {
        public List<ExtendedDataRecord> Records { get; } = new List<ExtendedDataRecord>();
    }

    public abstract class ExtendedDataRecord
    {
        protected ExtendedDataRecord(int code) { Code = code; }

        /// <summary>DXF group code (1000-1071).</summary>
        internal int Code { get; }

        public abstract object RawValue { get; }
    }

    public abstract class ExtendedDataRecord<T> : ExtendedDataRecord
    {
        protected ExtendedDataRecord(int code, T value) : base(code) { Value = value; }

        public T Value { get; set; }

        public override object RawValue => Value!;
    }

    /// <summary>1000.</summary>
    public class ExtendedDataString : ExtendedDataRecord<string>
    {
        public ExtendedDataString(string value) : base(1000, value) { }
    }

    /// <summary>1002 "{" or "}".</summary>
    public class ExtendedDataControlString : ExtendedDataRecord<string>
    {
        public ExtendedDataControlString(string value) : base(1002, value) { }
    }

    /// <summary>1003 layer name.</summary>
    public class ExtendedDataLayer : ExtendedDataRecord<string>
    {
        public ExtendedDataLayer(string value) : base(1003, value) { }
    }

    /// <summary>1004, hex on disk.</summary>
    public class ExtendedDataBinaryChunk : ExtendedDataRecord<byte[]>
    {
        public ExtendedDataBinaryChunk(byte[] value) : base(1004, value) { }
    }

    /// <summary>1005.</summary>
    public class ExtendedDataHandle : ExtendedDataRecord<ulong>
    {
        public ExtendedDataHandle(ulong value) : base(1005, value) { }
    }

    /// <summary>1010-1013 points.</summary>
    public class ExtendedDataCoordinate : ExtendedDataRecord<XYZ>
    {
        public ExtendedDataCoordinate(int code, XYZ value) : base(code, value) { }
    }

    /// <summary>1040-1042 reals.</summary>
    public class ExtendedDataReal : ExtendedDataRecord<double>
    {
        public ExtendedDataReal(int code, double value) : base(code, value) { }
    }

    /// <summary>1070.</summary>
    public class ExtendedDataInteger16 : ExtendedDataRecord<short>
    {
        public ExtendedDataInteger16(short value) : base(1070, value) { }
    }

    /// <summary>1071.</summary>
    public class ExtendedDataInteger32 : ExtendedDataRecord<int>
    {
        public ExtendedDataInteger32(int value) : base(1071, value) { }
    }
}
