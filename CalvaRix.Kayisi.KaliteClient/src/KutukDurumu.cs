/*
 * Declares a three-member enumeration whose members default to values zero through two.
 */
namespace CalvaRix.Kayisi.KaliteClient;

public enum KutukDurumu
{
    Dolu,
    Bos,
    Erisilemedi,
}
