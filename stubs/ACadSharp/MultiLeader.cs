// Stand-in for the ACadSharp package: MULTILEADER, read only (its codes are written back as read).
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    public class MultiLeader : Entity
    {
        public double ArrowheadSize { get; set; }
        /// <summary>Dogleg length (group 41).</summary>
        public double LandingDistance { get; set; }
        public bool EnableDogleg { get; set; }
        public TextStyle? TextStyle { get; set; }
        public MultiLeaderObjectContextData? ContextData { get; internal set; }
        internal ulong TextStyleHandle { get; set; }
        internal override string ObjectName => "MULTILEADER";
    }
}

namespace ACadSharp.Objects
{
    public class MultiLeaderObjectContextData
    {
        public bool HasTextContents { get; set; }
        public string TextLabel { get; set; } = string.Empty;
        public XYZ TextLocation { get; set; }
        public double TextHeight { get; set; }
        /// <summary>Radians.</summary>
        public double TextRotation { get; set; }
        public IList<LeaderRoot> LeaderRoots { get; } = new List<LeaderRoot>();

        public class LeaderRoot
        {
            public XYZ ConnectionPoint { get; set; }
            public XYZ Direction { get; set; }
            public double LandingDistance { get; set; }
            public IList<LeaderLine> Lines { get; } = new List<LeaderLine>();
        }

        public class LeaderLine
        {
            public IList<XYZ> Points { get; } = new List<XYZ>();
        }
    }
}
