/*
 * Checks which Markdown link targets MarkdownNotes.LinkTarget turns into web addresses that may be
 * opened.
 */
namespace lollipop.Tests;

public class MarkdownNotesTests {
    /// <summary>
    /// Relative targets become repository pages, with a folder view when they end in a slash; mail
    /// and blank targets give null.
    /// </summary>
    [Theory]
    [InlineData("https://example.org/a", "https://example.org/a")]
    [InlineData("docs/", "https://github.com/solroro/lollipop-chainsaw-recomp/tree/main/docs/")]
    [InlineData("README.md", "https://github.com/solroro/lollipop-chainsaw-recomp/blob/main/README.md")]
    [InlineData("mailto:someone@example.org", null)]
    [InlineData(" ", null)]
    public void OnlyWebLinksAreOpened(string target, string? expected) =>
        Assert.Equal(expected, MarkdownNotes.LinkTarget(target)?.AbsoluteUri);
}
