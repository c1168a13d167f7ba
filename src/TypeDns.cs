/*
 * Names the DNS record types A, PTR, TXT, AAAA and SRV by their standard numeric codes.
 */
namespace DalleZo;

public enum TypeDns : ushort
{
    A = 1,
    Ptr = 12,
    Txt = 16,
    Aaaa = 28,
    Srv = 33,
}
