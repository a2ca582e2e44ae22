/*
 * A four-value enum whose default, value zero, is Complete.
 */
namespace rallezo.Domain.Entities;

public enum ArrOrch 
{
    Complete,
    NoArr, 
    NoOrch, 
    NoArrOrch
}
