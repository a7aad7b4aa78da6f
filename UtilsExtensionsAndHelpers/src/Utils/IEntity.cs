/*
 * Gives any entity a settable identifier of generic type TId.
 */
namespace UtilsExtensionsAndHelpers.Utils {
    
    public interface IEntity<TId>
    {
        TId Id { get; set; }
    }
}
