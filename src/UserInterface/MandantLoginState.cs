/*
 * Progress of a mandant login; NotDone is the default zero value.
 */
namespace PocketTime.UserInterface;
public enum MandantLoginState { NotDone, Success, Error, Running }
