/*
 * Checks that the SQL editor helpers split on statement-ending semicolons only outside string
 * literals and comments, and strip only a code fence that encloses the whole text.
 */
using gardeto.addin.Ribbon.FormHelpers;
using Xunit;

namespace gardeto.addin.tests
{
    public class SqlEditorHelperTests
    {
        [Fact]
        public void ExtractLastStatement_ignores_semicolons_in_literals_and_comments()
        {
            Assert.Equal("SELECT 'a;b' AS x", SqlEditorHelper.ExtractLastStatement("CREATE TABLE t(a INT);\nSELECT 'a;b' AS x;"));
            Assert.Equal("-- one; two\nSELECT 1", SqlEditorHelper.ExtractLastStatement("SELECT 0; -- one; two\nSELECT 1"));
            Assert.Equal("/* a; b */ SELECT 'it''s;'", SqlEditorHelper.ExtractLastStatement("SELECT 0; /* a; b */ SELECT 'it''s;'"));
            // When there is no statement text, the trimmed input is returned whole.
            Assert.Equal(";;", SqlEditorHelper.ExtractLastStatement(" ;; "));
        }

        [Fact]
        public void StripCodeFences_removes_only_the_outer_fence()
        {
            Assert.Equal("SELECT 1", SqlEditorHelper.StripCodeFences("```sql\nSELECT 1\n```"));
            Assert.Equal("SELECT 1", SqlEditorHelper.StripCodeFences("```\nSELECT 1\n```  "));
            // Fences inside the text, not around it, are left as they are.
            Assert.Equal("a ```b``` c", SqlEditorHelper.StripCodeFences("a ```b``` c"));
        }
    }
}
