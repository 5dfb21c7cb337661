// Namespaces that files of the library import although nothing of theirs is left in them.
namespace Common.Contract { }
namespace Common.Extensions { }
namespace Common.Xml { }
namespace Common.BRARATIA.Text { }
namespace Common.MachineTranslation.ITGAlign { }
namespace Common.MT.PhraseExtraction.Hierarchical { }
namespace Common.Probability { }
namespace Microsoft.MT.Common.TextProcessing { }
