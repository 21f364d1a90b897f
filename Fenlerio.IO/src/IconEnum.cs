/*
 * Internal icon indices, numbered from zero in declaration order.
 */
namespace Fenlerio.IO
{
    internal enum IconEnum
    {
        IconLorderel = 0,
        IconComputer,
        IconFolderClosed,
        IconFolderOpen,
        IconProdAcc,
        IconProdLdd,
        IconProdTc
    }
}
