// Stand-in for the ACadSharp package (reads ASCII DXF), written from this project's callers alone.
namespace ACadSharp { }
namespace ACadSharp.Entities { }
namespace ACadSharp.IO { }
namespace CSMath { }
