using Shared.Maths;
using Xunit;

public class MathsTests
{
    [Fact]
    public void LinearFunctionInterpolatesBetweenKnots()
    {
        var f = new LinearFunction(new float[] { 0f, 1f, 0.5f }, 0f, 10f, 100f, 200f);
        Assert.Equal(100f, f.GetValue(-5f), 3);
        Assert.Equal(150f, f.GetValue(2.5f), 3);
        Assert.Equal(200f, f.GetValue(5f), 3);
        Assert.Equal(175f, f.GetValue(7.5f), 3);
    }
}
