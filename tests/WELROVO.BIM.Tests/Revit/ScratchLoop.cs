using Xunit;

namespace WELROVO.BIM.Tests.Revit;

[Collection("Revit")]
public class ScratchLoop
{
    [Fact]
    public async Task Loop()
    {
        for (var i = 0; i < 30; i++)
        {
            var t = new ConnectionHandlerTests().A_dataset_validates_applies_and_is_removed_again_through_the_handlers();
            var done = await Task.WhenAny(t, Task.Delay(5000));
            if (done != t) { Console.Error.WriteLine("HUNG at " + i); System.Diagnostics.Debugger.Break(); }
            Assert.True(done == t, $"hung at {i}");
            await t;
        }
    }
}
