/*
 * Three license states: activated, still in trial, or trial expired.
 */
namespace MyAPP;

/// <summary>授权状态：已激活、试用中、试用已到期。</summary>
public enum LicenseStatus
{
    Activated,
    Trial,
    Expired
}
