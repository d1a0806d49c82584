/*
 * Declares an empty interface that requires no members of its implementers.
 */
namespace Sage.PL.Reports.Interfaces
{
    public interface IParmetrsReport
    {
    }
}
