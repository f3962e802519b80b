namespace DravoVo.Features { }
