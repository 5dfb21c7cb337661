// Namespaces that analyzers import from earlier generations of the SPLAT interface library; their types
// now stand in Microsoft.Research.Nlp.
namespace Microsoft.Research.Nlp.SplatInterfaces { }
namespace Microsoft.Research.Nlp.Interfaces { }
namespace Microsoft.Research.Nlp.Serialization { }
namespace PennTreebank { }

// Namespaces of the Common library that analyzers import; their declarations in Common.dll are empty, and an empty
// namespace is seen only inside its own compilation.
namespace Common.NLP { }
namespace Common.MachineLearning.OptimizationTools { }
