/*
 * Exports sandbox records to an XLSX workbook, driven by one table of column headers and value
 * readers.
 */
using gardenor.lims.autovalidation.SandBox;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace gardenor.lims.autovalidation.ExcelManager;

public static class ExcelSheetManager
{
    /// <summary>
    /// Header and value share an index, so adding an entry here adds both. Status ids are cast to
    /// their enums so that names print. The test name falls back to the record's own TestName when
    /// no test is loaded.
    /// </summary>
    private static readonly (string Header, Func<SandBoxEntity, object?> Value)[] SandBoxColumns =
    [
        ("Visit Id", x => x.VisitId),
        ("Sample Id", x => x.SampleId),
        ("Result Id", x => x.ResultId),
        ("Test Id", x => x.TestId),
        ("Test Name", x => x.Test?.Name ?? x.TestName),
        ("Instrument Id", x => x.InstrumentId),
        ("Instrument Name", x => x.Instrument?.Name),
        ("Result", x => x.Result),
        ("Text Result", x => x.TextResult),
        ("Instrument Flags", x => x.InstrumentFlags),
        ("Patient Id", x => x.PatientId),
        ("Test Status", x => (TestStatusEnum)x.TestStatusId),
        ("AV Status", x => (AVStatusEnum)x.AVStatusId),
        ("Comment", x => x.Comment),
        ("Result Date", x => x.ResultDate.ToString("yyyy-MM-dd HH:mm:ss"))
    ];

    /// <summary>A workbook with one sheet: a header row, then one row per sandbox record.</summary>
    public static IWorkbook CreateSandBoxXlsxFile(List<SandBoxEntity> records)
    {
        var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("SandBox");
        var header = sheet.CreateRow(0);
        for (var column = 0; column < SandBoxColumns.Length; column++)
        {
            header.CreateCell(column).SetCellValue(SandBoxColumns[column].Header);
        }
        for (var index = 0; index < records.Count; index++)
        {
            // Data rows start at 1 because row 0 holds the headers, so record index 0 goes to row
            // 1.
            var row = sheet.CreateRow(index + 1);
            for (var column = 0; column < SandBoxColumns.Length; column++)
            {
                // Every cell is written as text, and a null value becomes an empty string.
                row.CreateCell(column).SetCellValue(SandBoxColumns[column].Value(records[index])?.ToString() ?? "");
            }
        }
        return workbook;
    }
}
