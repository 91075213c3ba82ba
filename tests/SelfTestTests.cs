/*
 * Runs the built-in self test expecting 0, then deletes only those EmpyreanTests-* temp
 * directories that were not present beforehand.
 */
using System.IO;
using System.Linq;
using Xunit;

public class SelfTestTests
{
    [Fact]
    public void SelftestSwitchPasses()
    {
        var before = Directory.GetDirectories(Path.GetTempPath(), "EmpyreanTests-*");
        try { Assert.Equal(0, Tests.Run()); }
        finally { foreach (var d in Directory.GetDirectories(Path.GetTempPath(), "EmpyreanTests-*").Except(before)) Directory.Delete(d, true); }
    }
}
