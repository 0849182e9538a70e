/*
 * Kinds of entity change: a combined insert-or-update, and delete.
 */
namespace PocketTime.Model;
public enum EntityChangeOperation
{
    InsertOrUpdate,
    Delete
}
