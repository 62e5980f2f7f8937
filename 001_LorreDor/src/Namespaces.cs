// Namespaces that files import but that hold no type of their own.
namespace LorreDor.Authentication { }
namespace LorreDor.Data.Exceptions { }
namespace LorreDor.Data.ListView { }
namespace LorreDor.Logic.Extensions { }
namespace LorreDor.Model.Creator { }
namespace LorreDor.Model.ListView.Settings { }
namespace LorreDor.Model.Setting { }
namespace LorreDor.Services.DB { }
namespace LorreDor.Services.Interfaces { }
namespace ObleMex.Rfid.AsciiProtocol.Connections { }
