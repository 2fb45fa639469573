/*
 * Checks that IsOk is false when the search text, the data types or the hives are empty, and true
 * when all three are given.
 */
using Microsoft.Win32;
using Xunit;

namespace RegistryScanner.Tests
{
    public class SearchOptionTests
    {
        [Fact]
        public void IsOkNeedsTextDataTypeAndHive()
        {
            DataType[] keys = { DataType.Keys };
            RegistryHive[] currentUser = { RegistryHive.CurrentUser };

            // Each of the first three cases leaves exactly one input empty.
            Assert.False(new SearchOption("", keys, currentUser).IsOk);
            Assert.False(new SearchOption("text", new DataType[0], currentUser).IsOk);
            Assert.False(new SearchOption("text", keys, new RegistryHive[0]).IsOk);
            Assert.True(new SearchOption("text", keys, currentUser).IsOk);
        }
    }
}
