/*
 * Three type letters. K, the first member, is the default value 0.
 */
namespace SydeFen.FormMainTools
{
    public enum TcType { K, J, T }
}
