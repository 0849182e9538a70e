/*
 * Two login states; NotLoggedIn is the default zero value.
 */
namespace PocketTime.Model;
public enum UserLoginStatus
{
    NotLoggedIn, 
    UserLoggedIn
}
