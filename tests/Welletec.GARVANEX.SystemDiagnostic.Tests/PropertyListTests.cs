/*
 * Builds PropertyList rows for an object graph, a list of numbers and a list of objects, and
 * checks headers, enum text, dictionary counts, back-references and the joining of list values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Welletec.GARVANEX.SystemDiagnostic.Tests
{
    public class PropertyListTests
    {
        public class Node
        {
            [Obsolete, PropertyHeader("Вид")]
            public DayOfWeek Day { get; set; } = DayOfWeek.Friday;
            public Dictionary<string, string> Names { get; set; } = new Dictionary<string, string> { ["a"] = "b" };
            public Node Parent { get; set; }
        }

        [Fact]
        public void ListsEnumsHeadersDictionariesAndBackReferencesAreWalked()
        {
            var root = new Node();
            // The root and the child point at each other; exactly two Parent rows means the walk
            // stops at the back-reference instead of recursing forever.
            root.Parent = new Node { Parent = root };

            var rows = new PropertyList(root, "Узел").Data;

            var day = rows.First(r => r.PropertyName == "Day");
            Assert.Equal(("Вид", "Friday"), (day.Header, day.StrValue));
            Assert.Contains(rows, r => r.PropertyName == "Count" && r.StrValue == "1");
            Assert.Equal(2, rows.Count(r => r.PropertyName == "Parent"));

            var list = new PropertyList(new List<int> { 1, 2 }, "Числа").Data;
            // A list of numbers gives a single row, with each value followed by a semicolon.
            Assert.Equal("1;2;", Assert.Single(list).StrValue);
            Assert.Contains(new PropertyList(new List<Node> { new Node() }, "Узлы").Data, r => r.StrValue == "Friday");
        }
    }
}
