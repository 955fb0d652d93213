/// <summary>
/// Holds mutable integer tallies, all starting at zero; with no methods, callers read and update
/// the public fields directly.
/// </summary>
internal class CellMeta
{
    public int max_col_len = 0;
    public int s_type_count = 0;
    public int c_type_count = 0;
    public int d_type_count = 0;
    public int t_type_count = 0;
    public int e_type_count = 0;
    public int n_type_count = 0;
    public int z_type_count = 0;
    public int u_type_count = 0;
    public int max_dec_count = 0;
    public int idx =0;
}
