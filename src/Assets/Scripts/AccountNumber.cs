/*
 * Pairs a string account with an int number as one serializable value.
 */
using System;

[Serializable]
public struct AccountNumber
{
    public string account;
    public int number;
}
