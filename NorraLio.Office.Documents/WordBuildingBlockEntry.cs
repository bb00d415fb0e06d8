using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>Data for one Quick Parts building-block gallery entry.</summary>
internal sealed record WordBuildingBlockEntry(string Template, string Name, string Description, string Category, int Gallery, int InsertOptions);
