/*
 * Reads a cell as trimmed text, yielding null when the cell's value is null.
 */
using ExcelDataReader;
using System;
using System.Data;

namespace Worker
{
    public static class ExcelDataReaderExtension
    {
        public static string GetTrimmedString(this IExcelDataReader r, int index)
        {
            return r.GetValue(index)?.ToString()?.Trim();
        }
    }
}
