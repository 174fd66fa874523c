namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>Picks the way in to the automatic black-and-white conversions.</summary>
public static class Binarize
{
    /// <summary>
    /// The level Otsu's method asks for - one above the middle of the range of levels its test is largest
    /// through. Below that is ink, at or above it paper; 0 when the histogram holds a single value.
    /// </summary>
    /// <remarks>
    /// The population and sum of the histogram below each level are worked out first, so the test at each one
    /// costs a few multiplications.
    /// </remarks>
    public static int OtsuThreshold(int[] histogram)
    {
        var count = new long[256];
        var sum = new long[256];
        count[0] = histogram[0];
        for (var i = 1; i < 256; i++)
        {
            count[i] = count[i - 1] + histogram[i];
            sum[i] = sum[i - 1] + (long)histogram[i] * i;
        }

        var total = count[255];
        var total_sum = sum[255];
        var best = 0.0;
        var first = -1;
        var last = -1;
        for (var t = 0; t < 256; t++)
        {
            // count[t] holds levels 0 to t. A cut with one side empty has no spread between
            // classes and is skipped.
            var below = count[t];
            var above = total - below;
            if (below == 0 || above == 0)
                continue;
            var mean_below = (double)sum[t] / below;
            var mean_above = (double)(total_sum - sum[t]) / above;
            var difference = mean_below - mean_above;
            // This is the between-class variance times the total squared. The constant factor
            // leaves the best level unchanged.
            var variance = difference * difference * below * above;
            if (variance > best)
            {
                best = variance;
                first = last = t;
            }
            else if (variance == best)
            {
                last = t;
            }
        }

        // Example: a histogram with only levels 10 and 200 scores the same for every t from 10 to
        // 199, giving (11 + 200) >> 1 = 105. With first and last still at -1 the result is 0.
        return (first + 1 + last + 1) >> 1;
    }
}
