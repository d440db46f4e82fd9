// Stand-in for the maker's framework, which can't be had here. The provider names this namespace
// with a using but calls nothing in it, so it is declared empty.
namespace GALREVAN.Framework.Business
{
}
