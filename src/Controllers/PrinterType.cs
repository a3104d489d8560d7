namespace SyteDor.Controllers
{
    /// <summary>
    /// Members take the values 0 and 1 in this order, so reordering them changes both numbers.
    /// </summary>
    public enum PrinterType
    {
        EPSON_TM_U220,
        MATRIX_POINT_TM_P58II
    }
}
