// Stands in for excelConnector (excelConnectorMethods), which finds an open workbook in a running Excel
// instance. No Excel runs here, so no workbook is ever reported open.
namespace excelConnector
{
    public static class excelConnectorMethods
    {
        public static bool isExcelOpenbyName(string workbookName)
        {
            return false;
        }

        public static object getExcelWBObjectbyName(string workbookName)
        {
            return null;
        }
    }
}
