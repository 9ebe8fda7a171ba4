/*
 * Runs a one-time action under a lock: DoOnce holds the delegate and a completion flag, and
 * ActivateDevart passes it a static action that opens and disposes a Devart Oracle connection
 * whose connection string carries a license key, discarding any exception that causes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace GarvoRia.SchemaCompareOracle;

internal class DoOnce
{
    private Action _todo;
    private readonly object _lock;
    private bool _done;

    public DoOnce(Action todo)
    {
        _todo = todo;
        _lock = new object();
    }

    public void EnsureDone()
    {
        lock (_lock)
        {
            if (_done) return;
            _todo();
            // The flag is set only after the action returns, so if the action throws, a later
            // EnsureDone call runs it again.
            _done = true;
        }
    }
}


internal class ActivateDevart : DoOnce
{
    private const string DevartLicenseKey = "<devart-license-key>";

    
    public ActivateDevart() : base(OpenLicensedConnection) {}

    [SuppressMessage("ReSharper", "EmptyGeneralCatchClause")]
    [SuppressMessage("Performance", "CA1806:Do not ignore method results")]
    [SuppressMessage("Usage", "CA2201:Do not raise reserved exception types")]
    private static void OpenLicensedConnection()
    {
        try
        {
            using (var connection = new Devart.Data.Oracle.OracleConnection($"License Key={DevartLicenseKey}"))
            {
                connection.Open();
            }
            //We only want to load the licensed version once, whether this works or not, so no retry.
        }
        catch (Exception)
        { }
    }

}
