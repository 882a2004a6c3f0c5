/*
 * Two pack purposes, Backup and Publish; an unset value reads as Backup.
 */
namespace LorviNex.Format
{
    internal enum PackPurpose { Backup, Publish }
}
