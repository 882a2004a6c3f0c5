/*
 * Three transfer kinds, Download, Upload and Join; Download is the zero default.
 */
namespace LorviNex.Online
{
    internal enum TransferKind { Download, Upload, Join }
}
