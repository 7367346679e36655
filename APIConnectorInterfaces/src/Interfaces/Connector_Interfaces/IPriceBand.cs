/*
 * Price bands run from NotSet 0 to Premium 5, with Free 6 and Deprecated 7 set explicitly. Every
 * later name is an alias that shares one of those values: for example, Band4, Paid and bronze all
 * equal Standard (4), and UNLIMITED equals Free (6).
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public enum ePriceBand
    {
        NotSet,TestOnly,Alpha,Beta,Standard,Premium,
        /// Free connector: always licensed, no licence line needed.
        Free = 6,
        /// Connector that is being withdrawn; the host tags it "Deprecated".
        Deprecated = 7,
        /// <summary>
        /// Because aliases share values, comparisons and switches cannot tell them apart, and
        /// Enum.ToString on such a value may print any name that has it.
        /// </summary>
        Internal = TestOnly,
        Basic = Standard,
        StandardPlus = Standard,
        eStandard = Standard,
        Low = Standard,
        Band4 = Standard,
        BAND_FOUR = Standard,
        Band_4_500 = Standard,
        Four = Standard,
        BandD = Standard,
        Band5 = Standard,
        Two = Standard,
        C = Standard,
        A = Standard,
        E3 = Standard,
        GoldB = Standard,
        Q1 = Standard,
        Paid = Standard,
        Pro = Standard,
        Proven = Standard,
        Developer = Standard,
        PER_SOURCE = Standard,
        bronze = Standard,
        PREMIUM = Premium,
        PremiumPlus = Premium,
        MediumPremium = Premium,
        PLATINUM = Premium,
        Enterprise = Premium,
        Exclusive = Premium,
        ProfessionalPlus = Premium,
        FREE = Free,
        Awesome = Free,
        ABCDExFree = Free,
        Community = Free,
        FreeConnectorMedium = Free,
        UNLIMITED = Free,
        OBSOLETE = Deprecated
    }

    public interface IPriceBand : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        ePriceBand GetPriceBand();
    }
}
