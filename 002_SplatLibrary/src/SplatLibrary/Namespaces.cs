// Namespaces that analyzers import from earlier generations of the SPLAT interface library; their types
// now stand in Microsoft.Research.Nlp.
namespace Microsoft.Research.Nlp.SplatInterfaces { }
namespace Microsoft.Research.Nlp.Interfaces { }
namespace Microsoft.Research.Nlp.Serialization { }
namespace PennTreebank { }
