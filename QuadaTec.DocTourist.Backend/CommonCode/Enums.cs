/*
 * Platform modes, plus four financial entry kinds that match a drop's four keyed dictionaries.
 */
namespace QuadaTec.DocTourist.Backend.CommonCode
{
    public enum Platform
    {
        ONLINE,
        OFFLINE,
        NONE
    }

    public enum FinancialTypes
    {
        OTHER_PAYMENTS,
        CUT_OFFS,
        PAID,
        BREAK_DAYS
    }
}
