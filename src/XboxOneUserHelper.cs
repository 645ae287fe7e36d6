/*
 * Holds only four integer size constants, ranging from 64 up to 1080.
 */
using UnityEngine;

using Shared;

public class XboxOneUserHelper
{
    public const int ExtraLargeUserPictureSize = 1080;
    public const int LargeUserPictureSize = 424;
    public const int MediumUserPictureSize = 208;
    public const int SmallUserPictureSize = 64;
}
