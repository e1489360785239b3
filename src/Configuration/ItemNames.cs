/*
 * Holds the Russian and English titles of the items and builds config section names and display
 * labels from them. ConfigSection joins English first and sanitizes the result through ConfigKey.
 * Label joins Russian first and maps older item names to the current pair.
 */
namespace HaldorExpansion.Configuration
{
    /// <summary>Russian and English titles of the expansion's items.</summary>
    internal static class ItemNames
    {
        internal const string HelOathRu = "Клятва Хель", HelOathEn = "Hel's Oath", BerserkerGreataxeRu = "Секира берсерка", BerserkerGreataxeEn = "Berserker Greataxe", BerserkerCloakRu = "Плащ берсерка", BerserkerCloakEn = "Berserker Cloak", BerserkerHelmetRu = "Шлем берсерка", BerserkerHelmetEn = "Berserker Helmet", BrisingamenRu = "Осквернённый Бризингамен", BrisingamenEn = "Corrupted Brisingamen", NornThreadRu = "Нить Норн", NornThreadEn = "Thread of the Norns", SilentReckoningRu = "Кираса безмолвной расплаты", SilentReckoningEn = "Cuirass of Silent Reckoning", ShadowHuntRu = "Арбалет теневой охоты", ShadowHuntEn = "Crossbow of the Shadow Hunt", BoneCrushersRu = "Костоломы", BoneCrushersEn = "Bone Crushers", PitKingRu = "Мантия хозяина ямы", PitKingEn = "Pit King's Mantle", PeltOfHelheimRu = "Шкура Хельхейма", PeltOfHelheimEn = "Pelt of Helheim", WoundedBeastRu = "Плащ раненого зверя", WoundedBeastEn = "Cloak of the Wounded Beast", BurnedResolveRu = "Плащ выжженной стойкости", BurnedResolveEn = "Cloak of Burned Resolve";
        /// <summary>
        /// "Hel's Oath" with "Клятва Хель" joins to "Hel's Oath / Клятва Хель", and
        /// SanitizeConfigKey then removes the apostrophe, giving "Hels Oath / Клятва Хель".
        /// </summary>
        internal static string ConfigSection(string english, string russian) { return ConfigKey.SanitizeConfigKey(english + " / " + russian); }
        /// <summary>
        /// Names that no case matches are returned unchanged. Most cases match the current English
        /// constant, while "Hel Oath", "Grit Cestus" and "Fractured Breath Cape" are matched as
        /// literals and mapped to differently named current titles.
        /// </summary>
        internal static string Label(string legacyName)
        {
            switch (legacyName)
            {
                case "Hel Oath": return HelOathRu + " / " + HelOathEn;
                case BerserkerGreataxeEn: return BerserkerGreataxeRu + " / " + BerserkerGreataxeEn; case BerserkerCloakEn: return BerserkerCloakRu + " / " + BerserkerCloakEn; case BerserkerHelmetEn: return BerserkerHelmetRu + " / " + BerserkerHelmetEn; case BrisingamenEn: return BrisingamenRu + " / " + BrisingamenEn;
                case NornThreadEn: return NornThreadRu + " / " + NornThreadEn; case SilentReckoningEn: return SilentReckoningRu + " / " + SilentReckoningEn; case ShadowHuntEn: return ShadowHuntRu + " / " + ShadowHuntEn; case "Grit Cestus": return BoneCrushersRu + " / " + BoneCrushersEn; case PitKingEn: return PitKingRu + " / " + PitKingEn;
                case PeltOfHelheimEn: return PeltOfHelheimRu + " / " + PeltOfHelheimEn; case WoundedBeastEn: return WoundedBeastRu + " / " + WoundedBeastEn; case "Fractured Breath Cape": return BurnedResolveRu + " / " + BurnedResolveEn; default: return legacyName;
            }
        }
    }
}
