/*
 * Two supported languages; German is the default zero value.
 */
namespace PocketTime.Model;
public enum Language { German, English }
