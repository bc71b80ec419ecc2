/*
 * Keeps compiled OpenGL ES 2.0 programs in a static cache keyed by shader name, and builds new
 * ones on demand from a ShaderSource. GetOrCreate must call Init before Compile, because Init gets
 * the GL program id that Compile attaches and links against. Init records every program it creates
 * in a shared list. When GL returns an id that is not positive or is lower than the last one, Init
 * rebuilds each earlier program and gives it a fresh id. Disposal removes the entry from the cache
 * and deletes the GL program.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{

    public partial class ShaderProgram : IDisposable
    {
        /// <summary>
        /// Filled only by GetOrCreate and emptied per name by the static Dispose.
        /// </summary>
        public static Dictionary<string, ShaderProgram> Cache = new Dictionary<string, ShaderProgram>();

        private readonly ShaderSource _source;
        /// <summary>
        /// Zero until Init assigns the id returned by GL.CreateProgram.
        /// </summary>
        private int _id;
        private readonly List<int> _linkedShaders = new List<int>();
        /// <summary>
        /// Holds the id handed out by the most recent Init, so a smaller id can show that GL has
        /// restarted its numbering.
        /// </summary>
        private static int _idLock;

        /// <summary>
        /// Holds every program that has run Init, so they can all be recreated when their ids stop
        /// being valid.
        /// </summary>
        private static readonly List<ShaderProgram> delayedCreation = new List<ShaderProgram>();

        /// <summary>
        /// Cleared on the first Init, so ClearLayer runs before the very first program is created.
        /// </summary>
        private static bool _canCabCreate = true;

        /// <summary>
        /// Does nothing when the caller's variable is already set. On a cache miss, TryGetValue
        /// leaves it null until the new program is built.
        /// </summary>
        public static void GetOrCreate(string shaderName, ref ShaderProgram shader)
        {
            if (shader != null) return;
            if (!Cache.TryGetValue(shaderName, out shader))
            {
                var src = ShaderSource.GetShaderSource(shaderName);
                var shaderToLoad = new ShaderProgram(src);
                shaderToLoad.Init();
                shaderToLoad.Compile();
                shader = shaderToLoad;
                Cache.Add(shaderName, shader);
            }
        }

        public static void Dispose(ref ShaderProgram shader)
        {
            if (shader == null) return;
            Dispose(shader);
            shader = null;
        }

        public static void Dispose(ShaderProgram shader)
        {
            if (shader == null) return;
            Cache.Remove(shader.Name);
            GL.DeleteProgram(shader.Id);
            shader = null;
        }

        public string Name
        {
            get { return _source.Name; }
        }

        public int Id
        {
            get { return _id; }
        }

        public ShaderProgram(ShaderSource shaderSource)
        {
            _source = shaderSource;
        }

        public void Init()
        {
            // Runs once per process, before the first program is created.
            if (_canCabCreate)
            {
                _canCabCreate = false;
                EfisRenderHost.Instance.ClearLayer();
            }
            _id = GL.CreateProgram();
            // Example: earlier programs got ids 3, 4 and 5, then CreateProgram returns 1; since 1
            // < 5, every earlier program is rebuilt.
            if (_id <= 0 || _id < _idLock)
            {
                // When the id is not positive, the layer is cleared and one retry is made. Further
                // failure is only logged.
                if (_id <= 0)
                {
                    EfisRenderHost.Instance.ClearLayer();
                    _id = GL.CreateProgram();
                    if (_id <= 0)
                        Log.ErrorLimited("Failed to create shader program {0} (id: {1}) for {2}", _id, _source.Name);
                }
                // Nested Init calls find this list already cleared, so each one only registers
                // itself and sets _idLock. The ids then rise again.
                var shaders = delayedCreation.ToArray();
                delayedCreation.Clear();
                foreach (var sp in shaders)
                {
                    var s = new ShaderProgram(sp._source);
                    s.Init();
                    if (sp.IsCompiled)
                        s.Compile();
                    // The original object keeps its identity and takes over the new GL id, so
                    // references held elsewhere stay usable.
                    sp._id = s._id;
                    delayedCreation.Remove(s);
                    delayedCreation.Add(sp);
                }
            }
            delayedCreation.Add(this);
            _idLock = _id;
        }

        public override string ToString()
        {
            return "Shader program " + Name + " with id: ";
        }

        public void SetPixelShaderParams(params string[] shaderParams)
        {
        }

        public void SetVertexShaderParams(string[] shaderParams)
        {
            // Attribute i is bound to the i-th name. Under GL these bindings only take effect at
            // the next LinkProgram, which is why Compile calls this before linking.
            for (int i = 0; i < shaderParams.Length; i++)
                GL.BindAttribLocation(_id, i, shaderParams[i]);
        }

        public bool IsCompiled { get; private set; } = false;

        public bool Compile()
        {
            // Set before the stages compile, so it stays true even when a stage fails. Init uses
            // it to decide whether to recompile a rebuilt program.
            IsCompiled = true;
            // Returns false only when a stage fails to compile. Link and validate problems are
            // logged by HandleCompilerError.
            if (!Compile(OGL.ShaderType.VertexShader, _source.Vertex)) return false;
            if (!Compile(OGL.ShaderType.FragmentShader, _source.Pixel)) return false;
            SetVertexShaderParams(_source.Parameters);
            foreach (var shader in _linkedShaders)
                GL.AttachShader(_id, shader);
            GL.LinkProgram(_id);
            HandleCompilerError("Could not link shader.");
            GL.ValidateProgram(_id);
            HandleCompilerError("Could not validate shader.");
            return true;
        }

        private bool HandleCompilerError(string friendlyMessage)
        {
            string programInfo = GL.GetProgramInfoLog(_id);
            if (!string.IsNullOrWhiteSpace(programInfo))
            {
                Log.Info("GL Program Info for {0}: {1}", Name, friendlyMessage, programInfo);
                // A non-empty log that ends with the empty fragment-info banner, or that mentions
                // a reserved variable name, is not counted as an error.
                if (!programInfo.EndsWith("Fragment info\n-------------\n") && !programInfo.Contains("variable name is reserved"))
                {
                    Log.Error("GL Program Error: {0}", this, programInfo);
                    return false;
                }
            }
            int status;
            GL.GetProgram(_id, GetProgramParameterName.LinkStatus, out status);
            // Zero means the last link failed.
            if (status == 0)
            {
                Log.Warn("Error in {0} status got {1} message was {2}: {3}", Name, status, friendlyMessage, programInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compiles one stage; a stage that compiles cleanly is kept for linking, otherwise it is
        /// deleted and the log message is handed back.
        /// </summary>
        private bool Compile(OGL.ShaderType shaderType, out int id, string src, out string msg)
        {
            id = GL.CreateShader((ShaderType)shaderType);
            GL.ShaderSource(id, src);
            GL.CompileShader(id);
            msg = OGL.ValidateShader(id);
            if (msg != null)
            {
                Log.Error("Shader {0} {1}: {2}", Name, shaderType, msg);
                GL.DeleteShader(id);
                return false;
            }
            // Kept stages build up here, and Compile attaches all of them before linking.
            _linkedShaders.Add(id);
            return true;
        }

        private bool Compile(OGL.ShaderType shaderType, string src)
        {
            int id;
            string msg;
            return Compile(shaderType, out id, src, out msg);
        }

        # region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Dispose(this);
        }
        #endregion
    }
}
