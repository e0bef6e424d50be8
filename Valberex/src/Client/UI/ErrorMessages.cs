/*
 * Maps a server error code string to a Turkish message for the player; unknown codes fall back to
 * a generic message that embeds the raw code.
 */
namespace Valberex.Client.UI;

/// <summary>Sunucu hata kodu → oyuncuya Türkçe mesaj.</summary>
public static class ErrorMessages
{
    /// <summary>
    /// Unknown or null codes reach the discard arm; a null code concatenates as empty, giving empty
    /// parentheses.
    /// </summary>
    public static string For(string code) => code switch
    {
        "invalid_username" => "Kullanıcı adı 3-20 karakter olmalı (harf, rakam, _).",
        "invalid_password" => "Şifre 8-64 karakter olmalı.",
        "username_taken" => "Bu kullanıcı adı alınmış.",
        "invalid_credentials" => "Kullanıcı adı veya şifre yanlış.",
        "unauthorized" => "Oturum süresi doldu, tekrar giriş yap.",
        "rate_limited" => "Çok fazla deneme yaptın, bir dakika bekle.",
        "invalid_name" => "İsim 3-16 karakter olmalı, harfle başlamalı (harf ve rakam).",
        "name_taken" => "Bu isim alınmış.",
        "slot_taken" => "Bu slot dolu.",
        "nation_mismatch" => "Bir hesaptaki bütün karakterler aynı alliance'ta olmalı.",
        "character_not_found" => "Karakter bulunamadı.",
        "network" => "Hesap servisine ulaşılamıyor. Servis çalışıyor mu?",
        _ => "Bir hata oluştu (" + code + ")."
    };
}
