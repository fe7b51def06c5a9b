/*
 * Samples traffic on a named adapter between Start and Stop, raising each sample and keeping a
 * recent history.
 */
using CynoNix.Core.Models;

namespace CynoNix.Core.Interfaces;

public interface IBandwidthMonitor
{
    event EventHandler<BandwidthSample>? SampleRecorded;
    void Start(string adapterName);
    void Stop();
    IReadOnlyList<BandwidthSample> GetHistory(int maxSamples = 60);
}
