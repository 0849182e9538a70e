/*
 * Types that expose a read-only PT2_KS string.
 */
namespace PocketTime.Model.Database.Interfaces;
public interface ITypeKostenstelle
{
    string PT2_KS { get; }
}
