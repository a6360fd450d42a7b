/*
 * Declares the one-byte instruction set of a stack-based interpreter: literal pushes, variable
 * slots, operators, jumps, calls, returns, and array and struct access.
 */
namespace DorlaZo.Mql4Runtime
{
    public enum OpCode : byte
    {
        NOP = 0,
        /// <summary>
        /// These take consecutive values from 1, so inserting a member mid-list renumbers every
        /// later opcode.
        /// </summary>
        PUSH_INT, PUSH_DOUBLE, PUSH_STR, PUSH_BOOL, PUSH_NULL,
        LOAD_LOCAL, STORE_LOCAL, LOAD_GLOBAL, STORE_GLOBAL,
        ADD, SUB, MUL, DIV, MOD, NEG,
        EQ, NEQ, LT, GT, LE, GE,
        AND, OR, NOT,
        BAND, BOR, BXOR, BNOT, SHL, SHR,
        JUMP, JUMP_IF_FALSE, JUMP_IF_TRUE,
        CALL_BUILTIN, CALL_USER,
        RET, RET_VAL,
        POP, DUP,
        HALT,
        LOAD_INDEX, STORE_INDEX, LOAD_FIELD, STORE_FIELD,
        NEW_ARRAY, NEW_STRUCT, NEW_STRUCT_ARRAY,
    }
}
