/*
 * CPU-stat selections as bit values, Current = 1, Average = 2, Maximum = 4, with combined members
 * such as CurAvg = 3 and All = 7.
 */
namespace Agilent.SA.Utility
{
    public enum ShowCpuStatsEnum
    {
        None = 0x0,
        Current = 0x1,
        Average = 0x2,
        Maximum = 0x4,
        CurAvg = 0x3,
        CurMax = 0x5,
        AvgMax = 0x6,
        All = 0x7
    }

    /// <summary>
    /// Delivers current, average and maximum CPU busy figures together with the history length
    /// given in histSec.
    /// </summary>
    public delegate void CpuBusyHistoryUpdatedDelegate(int curCpuBusy, int avgCpuBusy, int maxCpuBusy, int histSec);

}
