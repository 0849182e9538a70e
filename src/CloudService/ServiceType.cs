/*
 * Three service kinds, numbered 0, 1 and 2 in the order they are declared.
 */
namespace CloudService;

public enum ServiceType
{
    Default, Blue, Time
}
