/*
 * Creates and checks compact signed license tokens. Sign turns a header and a claim body with
 * short keys into JSON, base64url-encodes both parts and signs "header.body" with ECDSA over
 * SHA-256. Verify splits the token, picks the public key named by the header's kid, and checks the
 * signature over the same two encoded parts. It then decodes the body with ParsePayload and
 * compares the expiry with the current UTC time. Any failure, including an exception, comes back
 * as a result with Valid false and a reason.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalvaRix.LicenseClient.Models;

namespace CalvaRix.LicenseClient;

/// <summary>
/// A null ValidUntil means the token never expires: Sign writes exp as JSON null, and ParsePayload
/// reads that back as null.
/// </summary>
public sealed record LicenseTokenPayload(long LicenseId, string LicenseKey, ProductCode Product, LicenseTier Tier, DeploymentMode Mode, int OfflineGraceDays, IReadOnlyList<string> Modules, string? MachineId, DateTime? ValidUntil, DateTime IssuedAt, int? MaxConcurrentUsers = null, BindingType Binding = BindingType.Machine, string? Subject = null);
/// <summary>
/// Expired is true only after a good signature and a past exp, and in that case Payload is still
/// filled in.
/// </summary>
public sealed record LicenseTokenResult(bool Valid, string? Reason, LicenseTokenPayload? Payload, string? Kid, bool Expired = false);

/// <summary>
/// Lisans sunucusunun ürettiği JWS (ES256) token'ını okur/doğrular.
/// NOT: Asimetrik (ES256) — istemcide SADECE public key; private key sunucuda kalır.
/// Burada imza + Expiration doğrulanır.
/// </summary>
public static class LicenseToken
{
    public const string Alg = "ES256";
    /// <summary>
    /// Sign and ParsePayload share these claim names, so changing one makes tokens unreadable on
    /// the other side.
    /// </summary>
    const string CLid="lid", CLk="lk", CPrd="prd", CTier="tier", CMode="mode", COgd="ogd", CMods="mods", CMid="mid", CMcu="mcu", CExp="exp", CIat="iat", CBnd="bnd", CSub="sub";

    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' are removed.
    /// </summary>
    static string B64(byte[] b)=>Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');
    static byte[] UnB64(string s){
        s=s.Replace('-','+').Replace('_','/');
        // Puts back the padding that B64 removed; a 6-character input gets (4-2)%4 = 2 '=' and an
        // 8-character input gets none.
        var pad=(4-s.Length%4)%4; s=s.PadRight(s.Length+pad,'=');
        return Convert.FromBase64String(s);
    }
    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting its clock time, so callers must pass
    /// UTC values.
    /// </summary>
    static long ToUnix(DateTime dt)=>new DateTimeOffset(DateTime.SpecifyKind(dt,DateTimeKind.Utc)).ToUnixTimeSeconds();
    static DateTime FromUnix(long s)=>DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime;

    public static string Sign(LicenseTokenPayload p, ECDsa privateKey, string kid)
    {
        var header=new Dictionary<string,object?>{["alg"]=Alg,["typ"]="JWT",["kid"]=kid};
        var body=new Dictionary<string,object?>{
            [CLid]=p.LicenseId,[CLk]=p.LicenseKey,[CPrd]=(int)p.Product,[CTier]=(int)p.Tier,[CMode]=(int)p.Mode,
            [COgd]=p.OfflineGraceDays,[CMods]=p.Modules,[CMid]=p.MachineId,[CMcu]=p.MaxConcurrentUsers,[CBnd]=(int)p.Binding,[CSub]=p.Subject,[CIat]=ToUnix(p.IssuedAt),
            [CExp]=p.ValidUntil.HasValue ? ToUnix(p.ValidUntil.Value) : null};
        var h=B64(JsonSerializer.SerializeToUtf8Bytes(header));
        var b=B64(JsonSerializer.SerializeToUtf8Bytes(body));
        var signingInput=h+"."+b;
        // The fixed-field r||s signature format must match the one Verify passes to VerifyData.
        var sig=privateKey.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput+"."+B64(sig);
    }

    public static LicenseTokenResult Verify(string jws, IReadOnlyDictionary<string, ECDsa> publicKeysByKid)
    {
        try
        {
            var parts=jws.Split('.');
            if(parts.Length!=3) return new LicenseTokenResult(false,"Bozuk token (3 parça değil)",null,null,false);
            using var hJson=JsonDocument.Parse(UnB64(parts[0]));
            var kid=hJson.RootElement.TryGetProperty("kid",out var k)?k.GetString():null;
            var alg=hJson.RootElement.TryGetProperty("alg",out var a)?a.GetString():null;
            // The alg is checked before the key lookup, so a token with any other alg fails even
            // when its kid is known.
            if(alg!=Alg) return new LicenseTokenResult(false,$"Beklenmeyen alg: {alg}",null,kid,false);
            if(kid==null||!publicKeysByKid.TryGetValue(kid,out var pub))
                return new LicenseTokenResult(false,$"Bilinmeyen key id (kid): {kid}",null,kid,false);

            // The signature is checked over the segments exactly as received, not over
            // re-serialized JSON.
            var signingInput=parts[0]+"."+parts[1];
            var sig=UnB64(parts[2]);
            if(!pub.VerifyData(Encoding.ASCII.GetBytes(signingInput),sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return new LicenseTokenResult(false,"İmza geçersiz (kurcalanmış olabilir)",null,kid,false);

            // The body is decoded only after the signature has been verified.
            using var bJson=JsonDocument.Parse(UnB64(parts[1]));
            var root=bJson.RootElement;
            var payload=ParsePayload(root);
            // When the token has expired, the payload is still returned with Expired set, so
            // callers can tell this case apart from tampering.
            if(payload.ValidUntil.HasValue && payload.ValidUntil.Value<DateTime.UtcNow)
                return new LicenseTokenResult(false,"Token süresi dolmuş (exp)",payload,kid,true);
            return new LicenseTokenResult(true,null,payload,kid,false);
        }
        catch(Exception ex){ return new LicenseTokenResult(false,"Çözümleme hatası: "+ex.Message,null,null,false); }
    }

    static LicenseTokenPayload ParsePayload(JsonElement e)
    {
        // Missing claims fall back to zero or empty values. GetInt32 on a claim that is not a
        // number throws, and Verify's catch turns that into a parse failure.
        long lid = e.TryGetProperty(CLid, out var v) && v.ValueKind==JsonValueKind.Number ? v.GetInt64() : 0;
        string key = e.TryGetProperty(CLk, out var vk)? (vk.GetString()??"") : "";
        var prd = (ProductCode)(e.TryGetProperty(CPrd,out var vp)?vp.GetInt32():0);
        var tier = (LicenseTier)(e.TryGetProperty(CTier,out var vt)?vt.GetInt32():0);
        var mode = (DeploymentMode)(e.TryGetProperty(CMode,out var vm)?vm.GetInt32():0);
        int ogd = e.TryGetProperty(COgd,out var vo)?vo.GetInt32():0;
        var mods = (e.TryGetProperty(CMods,out var vmods) && vmods.ValueKind==JsonValueKind.Array)
            ? vmods.EnumerateArray().Select(x=>x.GetString()??"").Where(s=>s.Length>0).ToArray() : Array.Empty<string>();
        string? mid = e.TryGetProperty(CMid,out var vmid) && vmid.ValueKind==JsonValueKind.String ? vmid.GetString() : null;
        int? mcu = e.TryGetProperty(CMcu,out var vmcu) && vmcu.ValueKind==JsonValueKind.Number ? vmcu.GetInt32() : (int?)null;
        DateTime? exp = e.TryGetProperty(CExp,out var ve) && ve.ValueKind==JsonValueKind.Number ? FromUnix(ve.GetInt64()) : (DateTime?)null;
        // If iat is missing, the current UTC time is used.
        DateTime iat = e.TryGetProperty(CIat,out var vi) && vi.ValueKind==JsonValueKind.Number ? FromUnix(vi.GetInt64()) : DateTime.UtcNow;
        var bnd = (BindingType)(e.TryGetProperty(CBnd,out var vb) && vb.ValueKind==JsonValueKind.Number ? vb.GetInt32() : 0);
        string? sub = e.TryGetProperty(CSub,out var vsub) && vsub.ValueKind==JsonValueKind.String ? vsub.GetString() : null;
        return new LicenseTokenPayload(lid,key,prd,tier,mode,ogd,mods,mid,exp,iat,mcu,bnd,sub);
    }
}
