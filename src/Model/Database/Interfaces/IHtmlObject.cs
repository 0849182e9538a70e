/*
 * Marks types that carry a readable and writable HTML string.
 */
namespace PocketTime.Model.Database.Interfaces;
public interface IHtmlObject
{
    string Html { get; set; }
}
