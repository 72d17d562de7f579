// Stand-in for the ACadSharp package: symbol table entries and tables.
using System.Collections;
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.Tables
{
    public abstract class TableEntry : CadObject
    {
        protected TableEntry(string name) { Name = name; }

        /// <summary>
        /// A plain property in this stub, so renaming an entry after it joined a table leaves the
        /// table's lookup under the old name; ACadSharp's setter raises a name-changed event that
        /// the table uses to re-key the entry.
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>Group 70.</summary>
        internal short StandardFlags { get; set; }
    }

    [Flags]
    public enum LayerFlags : short
    {
        None = 0, Frozen = 1, FrozenNewViewports = 2, Locked = 4, XrefDependent = 16, XrefResolved = 32, Referenced = 64,
    }

    [Flags]
    public enum FontFlags
    {
        Regular = 0, Italic = 1, Bold = 2,
    }

    public class Layer : TableEntry
    {
        public Layer(string name) : base(name) { }

        public Color Color { get; set; } = new Color(7);
        public bool IsOn { get; set; } = true;
        public LayerFlags Flags { get => (LayerFlags)StandardFlags; set => StandardFlags = (short)value; }
        public LineType? LineType { get; set; }
        public LineWeightType LineWeight { get; set; } = LineWeightType.Default;
    }

    public class LineType : TableEntry
    {
        public LineType(string name) : base(name) { }
    }

    public class AppId : TableEntry
    {
        public AppId(string name) : base(name) { }
    }

    public class TextStyle : TableEntry
    {
        public TextStyle(string name) : base(name) { }

        public string Filename { get; set; } = string.Empty;
        public string BigFontFilename { get; set; } = string.Empty;
        public double Height { get; set; }
        public double Width { get; set; } = 1.0;
        /// <summary>Radians.</summary>
        public double ObliqueAngle { get; set; }
        public FontFlags TrueType { get; set; }
    }

    public class DimensionStyle : TableEntry
    {
        public DimensionStyle(string name) : base(name) { }

        public double ScaleFactor { get; set; } = 1.0;
        public double ArrowSize { get; set; } = 0.18;
        public double ExtensionLineOffset { get; set; } = 0.0625;
        public double ExtensionLineExtension { get; set; } = 0.18;
        public double TextHeight { get; set; } = 0.18;
        public double LinearScaleFactor { get; set; } = 1.0;
        public Color DimensionLineColor { get; set; } = Color.ByBlock;
        public Color TextColor { get; set; } = Color.ByBlock;
        public short DecimalPlaces { get; set; } = 4;
        public TextStyle? Style { get; set; }
        public BlockRecord? LeaderArrow { get; set; }
        public BlockRecord? DimArrow1 { get; set; }
        public BlockRecord? DimArrow2 { get; set; }
    }

    public class BlockRecord : TableEntry
    {
        internal const string ModelSpaceName = "*Model_Space";
        internal const string PaperSpaceName = "*Paper_Space";

        public BlockRecord(string name) : base(name) { }

        public CadObjectCollection<Entity> Entities { get; private set; } = new CadObjectCollection<Entity>();

        // The BLOCK / ENDBLK pair of the BLOCKS section.
        internal ulong BlockHandle { get; set; }
        internal ulong EndBlockHandle { get; set; }
        internal short BlockFlags { get; set; }
        internal XYZ BasePoint { get => BlockEntity.BasePoint; set => BlockEntity.BasePoint = value; }
        public ACadSharp.Blocks.Block BlockEntity { get; private set; } = new ACadSharp.Blocks.Block();
        internal List<DxfPair> BlockExtra { get; set; } = new List<DxfPair>();

        public override CadObject Clone()
        {
            var clone = (BlockRecord)base.Clone();
            clone.BlockEntity = new ACadSharp.Blocks.Block { BasePoint = BasePoint };
            clone.Entities = new CadObjectCollection<Entity>();
            foreach (Entity e in Entities) clone.Entities.Add((Entity)e.Clone());
            return clone;
        }
    }
}

namespace ACadSharp.Blocks
{
    /// <summary>The BLOCK entity of a block record: its base point.</summary>
    public class Block
    {
        public XYZ BasePoint { get; set; }
    }
}

namespace ACadSharp.Tables.Collections
{
    public abstract class Table<T> : CadObject, IEnumerable<T> where T : TableEntry
    {
        private readonly Dictionary<string, T> _byName = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        private readonly List<T> _items = new List<T>();

        public T this[string name] => _byName[name];

        internal int Count => _items.Count;

        /// <summary>
        /// Only records the entry under its name, whereas ACadSharp's table also sets itself as the
        /// entry's owner when adding it.
        /// </summary>
        public void Add(T item)
        {
            _byName.Add(item.Name, item);
            _items.Add(item);
        }

        public bool TryGetValue(string key, out T item) => _byName.TryGetValue(key, out item!);

        internal bool Contains(string key) => _byName.ContainsKey(key);

        public T? Remove(string key)
        {
            if (!_byName.Remove(key, out T? item)) return null;
            _items.Remove(item);
            return item;
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class AppIdsTable : Table<AppId> { }
    public class BlockRecordsTable : Table<BlockRecord> { }
    public class DimensionStylesTable : Table<DimensionStyle> { }
    public class LayersTable : Table<Layer> { }
    public class LineTypesTable : Table<LineType> { }
    public class TextStylesTable : Table<TextStyle> { }
}
