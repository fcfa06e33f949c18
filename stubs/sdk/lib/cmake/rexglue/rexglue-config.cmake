# Stand-in SDK: the CMake package that the game project finds through rexglue_DIR.
add_library(rexglue::runtime INTERFACE IMPORTED)
set(rexglue_FOUND TRUE)
