/*
 * Enums for card kinds (character, clothing, skin) and the nine clothing categories.
 */
namespace VivaLauncher.API.Components
{
    public enum TypeEnum
    {
        Character,
        Clothing,
        Skin
    }

    public enum Category
    {
        Accessories,
        Jacket,
        Pants,
        Panty,
        Shirt,
        Shoes,
        Skirt,
        Stockings,
        Swimsuit
    }
}
