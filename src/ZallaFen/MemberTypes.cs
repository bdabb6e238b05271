namespace ZallaFen
{
    public enum MemberAccessibility { ma_Unknown, ma_Public, ma_Private, ma_Friend }

    public enum MemberType { mt_Unknown, mt_Undefined, mt_Sub, mt_Function, mt_PropertyGetter, mt_PropertyLetter, mt_PropertySetter }
}
