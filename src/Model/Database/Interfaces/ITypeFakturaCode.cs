/*
 * Types that expose a read-only FakturaCode string.
 */
namespace PocketTime.Model.Database.Interfaces;
public interface ITypeFakturaCode
{
    string FakturaCode { get; }
}
