namespace RenraVik.Control; static class ScratchStub { public static dynamic X => throw new NotImplementedException("scratch"); }
