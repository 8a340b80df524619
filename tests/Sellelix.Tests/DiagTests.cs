/*
 * Checks that Diag.Format rounds each megabyte figure to the nearest whole number, so 55.6 becomes
 * 56 and 499.7 becomes 500, and joins all fields into one line.
 */
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class DiagTests
{
    [Fact]
    public void Format_GivesTheDiagnosticsLine_InWholeMegabytes() =>
        Assert.Equal(
            "mem app=12 browser=56 renderer=300 gpu=40 utility=5 other=0 | total(privateWS)=413 privateBytes=500 | " +
            "proc=6 renderers=3 | tabs active=1 warm=2 sleeping=3 discarded=4 | webviews alive=5 created=0 disposed=0 restored=0",
            Diag.Format(new Diag.Snapshot(12.4, 55.6, 300, 40.2, 5, 0, 413.2, 499.7, 6, 3, 1, 2, 3, 4, 5)));
}
