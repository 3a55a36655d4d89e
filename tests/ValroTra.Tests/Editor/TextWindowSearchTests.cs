/*
 * Builds a fresh TextDocument in each test so no text or undo history carries over, then checks
 * case handling, whole-document undo, exact-selection replacement, regex anchors and groups, bad
 * patterns and both kinds of timeout.
 */
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Search;
using ValroTra.UI.Windows;

namespace ValroTra.Tests.Editor;

/// <summary>
/// The editor's find and replace rules, run through TextWindowTextReplacer and
/// TextWindowSearchStrategy on a document made here.
/// </summary>
public class TextWindowSearchTests
{
    [Fact]
    public void ReplaceAll_ReplacesEveryMatchIgnoringCase_AsOneUndoStep()
    {
        var document = new TextDocument { Text = "Cat, cat and CAT.\nconcat" };

        // Without whole-word matching the cat inside concat counts too, giving four matches.
        var count = TextWindowTextReplacer.ReplaceAll(document, "cat", "dog", matchCase: false, wholeWords: false, useRegex: false);

        Assert.Equal(4, count);
        Assert.Equal("dog, dog and dog.\ncondog", document.Text);
        // One Undo restores the whole text, so all four edits landed as a single step.
        document.UndoStack.Undo();
        Assert.Equal("Cat, cat and CAT.\nconcat", document.Text);
    }

    [Fact]
    public void ReplaceExact_ReplacesOnlyAMatchStandingExactlyAtTheSelection()
    {
        var document = new TextDocument { Text = "one two one" };

        // A selection that is no longer a match (stale offset, or a part of a match) is left alone.
        Assert.False(TextWindowTextReplacer.ReplaceExact(document, 1, 3, "one", "1", false, false, false, out var staleLength));
        Assert.False(TextWindowTextReplacer.ReplaceExact(document, 8, 2, "one", "1", false, false, false, out _));
        // A failed replace reports length 0.
        Assert.Equal(0, staleLength);
        Assert.Equal("one two one", document.Text);

        // The out length is the inserted text's length, 4 for eins, not the 3 of the match.
        Assert.True(TextWindowTextReplacer.ReplaceExact(document, 8, 3, "one", "eins", false, false, false, out var length));
        Assert.Equal(4, length);
        Assert.Equal("one two eins", document.Text);
    }

    [Fact]
    public void Regex_ExpandsGroupReferencesAndAnchorsAtEachLine_WhilePlainTextStaysLiteral()
    {
        var document = new TextDocument { Text = "a=1\nb=2\nc.3" };

        // The anchors hold at each line, so the first two lines swap around '='; c.3 has no '='
        // and stays.
        Assert.Equal(2, TextWindowTextReplacer.ReplaceAll(document, @"^(\w)=(\d)$", "$2=$1", false, false, useRegex: true));
        Assert.Equal("1=a\n2=b\nc.3", document.Text);

        // In plain mode "." is no wildcard and "$1" is inserted as it stands.
        Assert.Equal(1, TextWindowTextReplacer.ReplaceAll(document, "c.", "$1", false, false, useRegex: false));
        Assert.Equal("1=a\n2=b\n$13", document.Text);
        // After the replace the text holds 1=a, so a literal 1.a finds nothing.
        Assert.Empty(TextWindowTextReplacer.FindAll(document, "1.a", false, false, useRegex: false));
    }

    [Fact]
    public void InvalidRegex_ThrowsSearchPatternException_AndLeavesTheText()
    {
        var document = new TextDocument { Text = "a(b" };

        // The bad pattern surfaces as SearchPatternException wrapping the regex ArgumentException,
        // before any edit is made.
        var exception = Assert.Throws<SearchPatternException>(
            () => TextWindowTextReplacer.ReplaceAll(document, "a(", "x", false, false, useRegex: true));

        Assert.IsAssignableFrom<ArgumentException>(exception.InnerException);
        Assert.Equal("a(b", document.Text);
        // The same pattern in plain mode is just text and is found once.
        Assert.Single(TextWindowTextReplacer.FindAll(document, "a(", false, false, useRegex: false));
    }

    [Fact]
    public void Search_StopsWithATimeout_WhenOneMatchOrTheWholeSearchRunsOverItsBudget()
    {
        // (a|aa)+ against 40 a's and a trailing ! backtracks past the per-match timeout.
        var runaway = new TextDocument { Text = new string('a', 40) + "!" };
        Assert.Throws<RegexMatchTimeoutException>(
            () => TextWindowTextReplacer.FindAll(runaway, "^(a|aa)+$", false, false, useRegex: true));

        var document = new TextDocument { Text = "x x x" };
        var inner = SearchStrategyFactory.Create("x", ignoreCase: true, matchWholeWords: false, SearchMode.Normal);
        // A negative budget is spent before the first match, so even a plain-text inner strategy
        // throws.
        var overBudget = new TextWindowSearchStrategy(inner, "x", TimeSpan.FromTicks(-1));
        Assert.Throws<RegexMatchTimeoutException>(() => overBudget.FindAll(document, 0, document.TextLength));
        // Built through Create, the same search finds all three x's.
        Assert.Equal(3, TextWindowSearchStrategy.Create("x", false, false, false).FindAll(document, 0, document.TextLength).Count());
    }
}
