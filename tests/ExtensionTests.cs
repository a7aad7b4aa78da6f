/*
 * Checks the string, comparison and sequence extension methods by asserting their results for
 * chosen inputs, including null strings, NaN, inclusive range ends and a collection changed while
 * it is walked.
 */
using System;
using System.Collections.Generic;
using UtilsExtensionsAndHelpers.Extensions;
using Xunit;

namespace UtilsExtensionsAndHelpers.Tests
{
    public class ExtensionTests
    {
        [Fact]
        public void StringExtensions()
        {
            // Exponent notation counts as a number.
            Assert.True("1e3".IsNumber());
            Assert.False("abc".IsNumber());
            Assert.True("abc".DoesntContain("x"));
            Assert.False("abc".DoesntStartWith("ab"));
            Assert.True("abc".DoesntEndWith("b"));
            // Empty entries between adjacent separators are dropped by default, while
            // StringSplitOptions.None keeps them.
            Assert.Equal(new[] { "a", "b" }, "a,,b".SplitWith(","));
            Assert.Equal(new[] { "a", "", "b" }, "a,,b".SplitWith(",", StringSplitOptions.None));
            // Empty fields are kept, including the one after a trailing comma, so "a,,b," gives
            // four parts.
            Assert.Equal(new[] { "a", "", "b", "" }, "a,,b,".CsvSplit());
            // Case and surrounding spaces are ignored, and a null argument gives false instead of
            // throwing.
            Assert.True(" ABC ".EqlLowerTrimed("abc "));
            Assert.False("abc".EqlLowerTrimed(null));
            Assert.Equal("1-2-3", "{0}-{1}-{2}".FormatWith(1, 2, 3));
            Assert.Equal("1-2-3-4", "{0}-{1}-{2}-{3}".FormatWith(1, 2, 3, 4));
            Assert.Equal(42, "42".ToInt());
            Assert.Equal(0, "abc".ToInt());
            Assert.Equal(-7.0, "-7".ToDouble());
            Assert.Equal(0.0, ((string)null).ToDouble());
            // Letters, digits, spaces and hyphens stay, while "!", "é" and "_" are removed.
            Assert.Equal("a-b c", "a-b c!é_".RemoveAllNonAlphanumeric());
            Assert.Equal("heo", "hello".RemoveStr("l"));
            // Removing "ab" from "aab" leaves "a", which holds no "b" to remove.
            Assert.Equal("a", "aab".RemoveStr(new[] { "ab", "b" }));
        }

        [Fact]
        public void ObjectExtensions()
        {
            Assert.True(1.DoesntEqual(2));
            Assert.False("a".DoesntEqual("a"));
            // Both bounds are inclusive, so 5 lies between 1 and 5 and not outside; NaN is
            // neither.
            Assert.True(5.IsBetween(1, 5));
            Assert.False(6.IsBetween(1, 5));
            Assert.False(5.IsOutside(1, 5));
            Assert.True(0.IsOutside(1, 5));
            Assert.False(double.NaN.IsBetween(0, 1));
            Assert.False(double.NaN.IsOutside(0, 1));
            Assert.True(new DateTime(2024, 1, 1).IsBetween(new DateTime(2023, 1, 1), new DateTime(2024, 1, 1)));
            Assert.True(2.5m.IsOutside(0m, 2m));
        }

        [Fact]
        public void SequenceExtensions()
        {
            var items = new List<int> { 1, 2, 3 };
            var seen = new List<int>();
            // All three items are still visited although each is removed from the list, so Each
            // cannot be walking the live list: a List enumerator would throw and an index loop
            // would skip items.
            items.Each(i => { seen.Add(i); items.Remove(i); });
            Assert.Equal(new[] { 1, 2, 3 }, seen);
            Assert.True(new[] { 1, 2 }.DoesntContain(3));
            Assert.False(new[] { 1, 2 }.DoesntContain(2));
            Assert.True(new int[0].None());
            Assert.False(new[] { 1 }.None());
            Assert.True(new[] { 1, 3 }.None(i => i % 2 == 0));
            Assert.Equal("1, 2", new[] { 1, 2 }.JoinToString(", "));
        }
    }
}
