using System.Collections.Generic;
using System.IO;
using RedGate.Oracle.Common;
using RedGate.Oracle.Common.DataSources;

namespace GarvoRia.SchemaCompareOracle
{
  /// <summary>
  /// A data source over a GZip-compressed snapshot stream
  /// that is read by the serializer
  /// </summary>
	internal sealed class SnapshotStreamDataSource : IDataSource
	{
	    private readonly IReadOnlyCollection<string> _schemas;
	    public SnapshotStreamDataSource(Stream stream, IReadOnlyCollection<string> schemas)
	    {
	        _schemas = schemas;
	        Stream = stream;
	    }

	    public Stream Stream { get; }

		/// <summary>
		/// The schema names are joined with ", " into the identifier, so an empty collection yields
		/// an empty schema list rather than an error.
		/// </summary>
		public IDatabaseIdentifier GetDatabaseIdentifier() =>
		new DatabaseIdentifierManual("SnapshotStream", string.Join(", ", _schemas), true);

	}
}
