/*
 * The contract for rewriting a scanned barcode, which FindScriptEngine implements with a Lua
 * script.
 */
using System.Threading.Tasks;
using LorreDor.Model.Scan;

namespace LorreDor.CodeException
{
    public interface IScriptEngine
    {
        Task<Barcode> TransformCode(Barcode original);
    }
}
