namespace NorviVo
{
    /// <summary>
    /// Communication protocol of a contract, as passed to FTX_AddContract.
    /// </summary>
    enum EnumKommProtokollType
    {
        eEbics
    }
}
