// Stand-in for the platform: the bill types and the state changes of a bill.
namespace Cloud.Public.Entity
{
    public enum EnumFormType
    {
        生产入库 = 1001,
        FWldEst = 1002,
        ft_make = 1003,
        NS_MAKE = ft_make,
        POrderMake = ft_make,
        总公司尾货入库 = FWldEst,
        数量调整 = 1005,
        frmProducePlan = 1006,
        NS_PLANSKED = 1007,
        ftStylePlanRef = 1008,
        POutdepotPlan = ftStylePlanRef,
        退厂单 = 1009,
        SELL = 1010,
        PRICEFOLLOW = 1011,
        PRICEBREADTO = 1012,
        PRICESTOCK = 数量调整
    }

    /// <summary>The states a request moves a bill to.</summary>
    public enum EnumCheckState
    {
        EditState = 0,
        ChkSure = 1,
        Sure = 2,
        ReChkSure = 3,
        ReSure = 4
    }

    /// <summary>The kind of link between a bill and the bills made from it.</summary>
    public enum EnumFormRefType
    {
        FORM = 1
    }

    public enum EnumFormSureType
    {
        ChkSure = 1,
        Sure = 2,
        CancelChkSure = 3,
        CancelSure = 4,
        总公司尾货入库 = ChkSure,
        FormSure = 5,
        FormAccount = 6,
        FormCancelSure = 7,
        FormCancelAccount = 8,
        Makeing = 9,
        UnSure = 10,
        UnMake = 11,
        CHECK = 12,
        SURE = 13,
        UNCHK = 14,
        UNSAVE = 15,
        stChkSure = 16,
        stSure = 17,
        st_ReChkSure = 18,
        st_ReSure = 19,
        STANDARD = 20
    }

    /// <summary>The type of a value set into the request parameters.</summary>
    public enum CloudDataType
    {
        EditText,
        DB_Bool
    }

    public enum EnumChkSuere
    {
        NoSure = 0,
        Sure = 1
    }

    public enum EnumSure
    {
        NoSure = 0,
        Sure = 1
    }
}
