/*
 * Lists three command outcomes: still running, succeeded or failed.
 */
namespace Utils;

public enum TCmdResult
{
    RUNING,
    SUCCESS,
    FAILED
}
