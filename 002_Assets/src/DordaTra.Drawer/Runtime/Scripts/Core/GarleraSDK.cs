// namespace imported by Figure.cs and Line.cs; nothing of it is used
namespace Garlera.SDK
{
}
