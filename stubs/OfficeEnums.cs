// Stands in for the Office type library enums (MsoShapeType, MsoTriState, PpSlideLayout,
// PpSaveAsFileType) that the Office primary interop assemblies carry; only the members the
// PowerPoint checks use, with Office's published values.
namespace NorraLio.Office.Documents;

internal enum MsoShapeType
{
    msoAutoShape = 1, msoChart = 3, msoFreeform = 5, msoLinkedPicture = 11, msoPicture = 13,
    msoPlaceholder = 14, msoMedia = 16, msoSmartArt = 24, msoGraphic = 28, mso3DModel = 30,
    msoLinked3DModel = 31
}

internal enum MsoTriState { msoTrue = -1, msoFalse = 0 }

internal enum PpSlideLayout { ppLayoutBlank = 12 }

internal enum PpSaveAsFileType { ppSaveAsOpenXMLPresentation = 24 }
