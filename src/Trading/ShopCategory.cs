/*
 * Lists the trader's shop categories; All is value 0, so an unset ShopCategory reads as All.
 */
namespace HaldorExpansion.Trading;

internal enum ShopCategory
{
    All,
    Equipment,
    Wood,
    Metals,
    Resources,
    Other
}
