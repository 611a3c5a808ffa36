// Stand-in for the game engine, which is not part of this project. HRCompiler references
// HREngine.dll in every compile but calls no member of it, so it holds none.
namespace HREngine
{
}
