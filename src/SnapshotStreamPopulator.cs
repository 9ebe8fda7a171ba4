/*
 * Turns a GZip-compressed snapshot stream into a populated Oracle schema-compare database. Create
 * fully decompresses the source stream into memory, pairs it with a SnapshotPopulator and takes
 * the identifier from the data source. Populate then has the serializer read that buffered copy
 * into the populator's database, filtered by its filtering data source. Dependencies are served
 * from that same database afterwards. Cancellation is forwarded to the serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using RedGate.Legacy.ProgressTasks;
using RedGate.Oracle.Common.DataSources;
using RedGate.Oracle.SchemaCompare.ObjectModel;
using RedGate.Oracle.SchemaCompare.ObjectModel.Serializer;
using RedGate.Shared.Utils;

namespace GarvoRia.SchemaCompareOracle
{
	internal sealed class SnapshotStreamPopulator : IPopulator, IDependenciesPopulator, IDisposable, ICancellable
	{
	    private SnapshotStreamPopulator(SnapshotPopulator snapshotPopulator, Stream decompressedStream, RedGate.Oracle.Common.IDatabaseIdentifier identifier)
	    {
	        _snapshotPopulator = snapshotPopulator;
	        _decompressedStream = decompressedStream;
	        Identifier = identifier;
	    }

        public RedGate.Oracle.Common.IDatabaseIdentifier Identifier { get; }
        private readonly Stream _decompressedStream;
	    private readonly SnapshotPopulator _snapshotPopulator;
	    private readonly DatabaseSerializer _serializer = new DatabaseSerializer();

	    public void Initialize(params ObjectType[] objectsToPopulate)
	    {
	    }

	    /// <summary>
	    /// Returns the serializer so callers can cancel the read that is running inside Populate.
	    /// </summary>
	    public ICancellable CurrentCancellable { get { return _serializer; } }
		ISchemaCompareDatabase IPopulator.Database => _snapshotPopulator.Database;

	    bool IDependenciesPopulator.CanProcessDependencies => false;

	    /// <summary>
	    /// The database is filled by Populate, so this returns the dependencies that reading added
	    /// only if it runs after Populate.
	    /// </summary>
	    IEnumerable<Dependency> IDependenciesPopulator.GetDependencies(IEnumerable<string> schemas) =>
	        _snapshotPopulator.Database.Dependencies;
	    void IPopulator.SetDependencies(IEnumerable<Dependency> objs)
	    {
	       //not needed as the serializer already did the job
	    }

	    void IPopulator.Populate()
	    {
	       // Requires the stream to be at position zero, which Create guarantees.
	       _serializer.Read(_decompressedStream, _snapshotPopulator.Database, _snapshotPopulator.FilteringDataSource);
        }

	    void ICancellable.CancelOperation()
	    {
	        _serializer.CancelOperation();
        }

	    public StatusEventHandler Status
	    {
	        set { _snapshotPopulator.Status = value; }
	        get { return _snapshotPopulator.Status; }
	    }

      /// <summary>
      /// Only the in-memory copy needs disposing here; the source stream was already closed in
      /// Create.
      /// </summary>
      void IDisposable.Dispose()
      {
         _decompressedStream.Dispose();
      }

      public static SnapshotStreamPopulator Create(SnapshotStreamDataSource dataSource,
	        IEnumerable<string> schemas, IFilteringDataSource filteringDataSource, Options options)
	    {
	        var snapshotPopulator = new SnapshotPopulator(new RedGate.Oracle.Compare.EngineController.Shared.DataSources.SnapshotDataSource(), schemas, filteringDataSource, options );

	        // The GZipStream does not leave its stream open, so disposing it at the end of this
	        // method also closes dataSource.Stream.
	        using var gzipStream = new GZipStream(dataSource.Stream, CompressionMode.Decompress);
	        var inputStream = new MemoryStream();
	        gzipStream.CopyTo(inputStream);
	        // CopyTo leaves the position at the end; without rewinding, Populate would read an
	        // empty stream.
	        inputStream.Seek(0, SeekOrigin.Begin);
	        return new SnapshotStreamPopulator(snapshotPopulator, inputStream, dataSource.GetDatabaseIdentifier());

        }


	}

}
