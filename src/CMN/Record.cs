namespace CMN
{
    /// <summary>
    /// Base of the rows written by SqlFormat. Equality stays by reference: SaveRemittance removes
    /// each batch from its pending list with Contains, which must match only the rows just taken.
    /// </summary>
    public class Record
    {
    }
}
