// Stand-in for the fiscal library: namespaces that the project imports but takes nothing from.
namespace ACBrLib.Core.NFe { }
namespace ACBrLib.Core.CTe { }
namespace ACBrLib.Core.Sat { }
namespace ACBrLib.Core.Mail { }
namespace ACBrLib.Core.BAL { }
namespace ACBrLib.Core.Config { }
namespace ACBrLib.Core.RetGerados { }
namespace ACBrLib.PosPrinter { }
namespace ACBrLib.BAL { }
namespace ACBr.Net.Core { }
namespace ACBr.Net.Core.Generics { }
