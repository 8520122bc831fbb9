// Stand-in for the RevitMCPSDK package, written from this project's callers alone.
namespace RevitMCPSDK { }
namespace RevitMCPSDK.API.Base { }
namespace RevitMCPSDK.API.Interfaces { }
namespace RevitMCPSDK.API.Models.JsonRPC { }
namespace RevitMCPSDK.API.Utils { }
namespace RevitMCPSDK.Exceptions { }
namespace RevitMCPSDK.Models.Common { }
