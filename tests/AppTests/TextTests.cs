/*
 * Checks that Text.Key folds case and spacing but keeps spelling and word breaks.
 */
using Xunit;

namespace Ixterel.App
{
    public class TextTests
    {
        [Fact]
        public void NameKeyIgnoresCaseAndSpacingOnly()
        {
            Assert.Equal(Text.Key("anna müller"), Text.Key("  Anna \t MÜLLER "));
            Assert.NotEqual(Text.Key("Anna Müller"), Text.Key("Anna Mueller"));
            Assert.NotEqual(Text.Key("Anna Müller"), Text.Key("AnnaMüller"));
            // A null name gives the empty key.
            Assert.Equal("", Text.Key(null));
        }
    }
}
